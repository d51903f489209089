/*
 * Holds the Japanese caption and message texts used during an install or update run, plus a file
 * name, a folder name and the CR LF string that the multi-line messages are built with. All of
 * them are public static fields that are not readonly, so any code can read them, and any code can
 * replace them at run time.
 */
namespace DORTAVO.Common
{
    // 日本語メッセージに関する部分をまとめたクラス
    public class Msg
    {
        #region Constant - Common

        /// <summary>
        /// The two multi-line messages below concatenate NextLine in their initializers. Static
        /// field initializers run in textual order, so NextLine must stay declared above them, or
        /// they would be built while it is still null.
        /// </summary>
        public static string NextLine               = "\r\n";

        public static string Object_XmlFileName     = "InstallerData.xml";
        public static string Object_TempFolderName  = "TEMP";

        public static string Caption_Error                  = "エラー";
        public static string Caption_AutoRunning            = "自動起動プログラム実行中...";
        public static string Caption_InstallerInitializing  = "インストーラー初期化中...";
        public static string Caption_Installing             = "インストール実行中...";
        public static string Caption_RegistryUpdating       = "レジストリ更新中...";
        public static string Caption_DeletingTempFolder     = "一時フォルダ削除中...";
        public static string Caption_Rollbacking            = "ロールバック実行中...";
        public static string Caption_LocalDBUpdating        = "ローカルデータベース更新中...";
        public static string Caption_UpdateComplete         = "アップデート完了";
        public static string Caption_UpdateCancelled        = "アップデート中断";
        
        public static string Message_Registry_ProductNotFound   = "このアップデートの対象となる製品が" + NextLine + "正常にインストールされていない可能性があります。";
        public static string Message_File_StopApplication       = "このファイルを使用しているアプリケーションを停止してください。";
        public static string Message_Install_Quitting           = "インストールを中止します。";
        public static string Message_Install_IsQuitting         = "インストールを中止しますか？";
        public static string Message_Install_StillQuitting      = "アップデートを途中で中止するとプロダクトが正常に起動しなくなる恐れがあります。" + NextLine + "それでも中止しますか？ ";
        /// <summary>
        /// These three texts begin with a Japanese particle and name no subject. They read as
        /// complete sentences only after a name, such as a file name, is placed in front of them.
        /// </summary>
        public static string Message_XXX_InUse                  = "が使用中です。";
        public static string Message_XXX_NotFound               = "が見つかりません。";
        public static string Message_XXX_Broken                 = "が破損しています。";
        public static string Message_Install_NoRemote           = "リモートサービスに接続出来ませんでした。";
        public static string Message_Install_ErrorOnLocalDBUpdate = "ローカルデータベース更新時にエラーが発生しました。";
        public static string Message_Install_ErrorOnPMCWinServiceStart = "PMCサービスの起動に失敗しました。";
        public static string Message_Install_ErrorOnPMCWinServiceStop = "PMCサービスの停止に失敗しました。";
        #endregion
    }
}
