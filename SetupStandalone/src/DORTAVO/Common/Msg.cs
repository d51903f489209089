/*
 * Holds the shared text for the installer as public static strings, not constants, so any code can
 * reassign them at run time. The fields cover the line break, the data file and temporary folder
 * names, window captions and dialog messages.
 */
namespace DORTAVO.Common
{
    public class Msg
    {
        // メソッドハンドラー
        public Msg()
        { }

        //定数
        //改行文字
        public static string NextLine = "\r\n";

        //製品のXMLファイル名（パッケージ作成時のXMLファイルと同じ名称になる）
        public static string Object_XmlFileName = "InstallerData.xml";
        //一時保管フォルダ名
        public static string Object_TempFolderName = "TEMP";

        //【タイトル】
        public static string Caption_Error = "エラー";
        /// <summary>
        /// These captions are written into lbl_JobStatus by SetupLogicForm, one for each install
        /// phase and for rollback.
        /// </summary>
        public static string Caption_AutoRunning = "自動起動プログラム実行中...";
        public static string Caption_InstallerInitializing = "インストーラー初期化中...";
        public static string Caption_Installing = "インストール実行中...";
        public static string Caption_RegistryUpdating = "レジストリ更新中...";
        public static string Caption_DeletingTempFolder = "一時フォルダ削除中...";
        public static string Caption_Rollbacking = "ロールバック実行中...";
        public static string Caption_UpdateComplete = "アップデート完了";
        public static string Caption_UpdateCancelled = "アップデート中断";

        //【メッセージ】
        public static string Message_Registry_ProductNotFound = "このアップデートの対象となる製品が" + "\r\n" +
                                                                "正常にインストールされていない可能性があります。";
        public static string Message_File_StopApplication = "このファイルを使用しているアプリケーションを停止してください。";
        public static string Message_Install_Quitting = "インストールを中止します。";
        public static string Message_Install_IsQuitting = "インストールを中止しますか？";
        /// <summary>
        /// This asks for confirmation a second time, warning that stopping part way can leave the
        /// product unable to start.
        /// </summary>
        public static string Message_Install_StillQuitting = "アップデートを途中で中止するとプロダクトが正常に起動しなくなる恐れがあります。" + "\r\n" +
                                                               "それでも中止しますか？ ";
        /// <summary>
        /// The XXX messages are only sentence endings ("is in use", "not found", "is damaged"), so
        /// callers put the item's name in front of them.
        /// </summary>
        public static string Message_XXX_InUse = "が使用中です。";
        public static string Message_XXX_NotFound = "が見つかりません。";
        public static string Message_XXX_Broken = "が破損しています。";
    }
}
