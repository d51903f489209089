using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace DORTAVO.Remoting
{
    /// <summary>
    /// サーバに定義したオブジェクトを呼び出すメソッドを定義する。
    /// </summary>
    public interface IRemoteService
    {
        /// <summary>
        /// 会社ログインを行う
        /// </summary>
        /// <param name="companyUSBInfo">会社USBの情報</param>
        /// <param name="clientProductInfo">プロダクト情報</param>
        /// <returns>認証結果</returns>
        AuthenticateStatus CompanyLogin(CompanyUSBInfo companyUSBInfo, out List<ClientProductInfo> clientProductInfo);

        /// <summary>
        /// 会社ログアウトを行う
        /// </summary>
        /// <returns></returns>
        int CompanyLogout();

        /// <summary>
        /// メッセージを送信する
        /// </summary>
        /// <param name="message">送信するメッセージ</param>
        /// <returns></returns>
        int PostMessage(string message);

        /// <summary>
        /// メッセージを受信する
        /// </summary>
        /// <returns>受信したメッセージ</returns>
        List<string> RequestMessage();

        /// <summary>
        /// サーバ側に自分自身を終了させるために呼び出します
        /// この方法は直接プロセスを終了させる方法ですので、
        /// この呼び出しを行うと、プローブは切れてしまいます。
        /// やめておいた方がよいかもしれません
        /// </summary>
        /// <returns></returns>
        int Exit();

        /// <summary>
        /// クライアントを終了する
        /// </summary>
        /// <param name="message">終了する理由</param>
        /// <param name="title">終了する理由のタイトル</param>
        /// <returns></returns>
        int Exit(string message, string title);

        /// <summary>
        /// WindowsのForegroundにクライアントPMCのウインドウを表示する
        /// </summary>
        void ShowWindow();

        /// <summary>
        /// クライアント側から、PMCの起動に成功した時にサービスにレポートを行う。
        /// </summary>
        /// <param name="processID">PMCのプロセスID</param>
        /// <param name="companyUSBInfo">会社USB情報</param>
        /// <returns>レポートの成功失敗</returns>
        int PMCStarted(int processID, CompanyUSBInfo companyUSBInfo);

        /// <summary>
        /// PMCのウインドウハンドルを登録する。
        /// </summary>
        /// <param name="mainWindowHandle">メインウインドウハンドル</param>
        /// <returns></returns>
        int PMCWindowHandleCreated(IntPtr mainWindowHandle);

        /// <summary>
        /// プロセスID、ウィンドウハンドルを返す
        /// </summary>
        /// <returns>プロセスID</returns>
        /// <returns>ウィンドウハンドル</returns>
        int GetPMCProcessInfo(out int ProcessID, out int WindowHandle);

        /// <summary>
        /// ログをサーバからクライアント側に送信する
        /// </summary>
        /// <returns></returns>
        int CollectLog();

        /// <summary>
        /// 業務アップデート時のプロダクトの状態を取得する
        /// </summary>
        /// <returns>BAUState</returns>
        BAUState GetBAUState();

        /// <summary>
        /// プロダクトアップデート処理を開始する。
        /// </summary>
        /// <param name="IsPMC">PMC自身のアップデートフラグ</param>
        /// <returns></returns>
        int StartProductUpdate(bool IsPMC);

        /// <summary>
        /// プロダクトアップデートの状態を返す。
        /// </summary>
        /// <returns>ProductUpdateStatus</returns>
        ProductUpdateStatus GetProductUpdateStatus();

        /// <summary>
        /// インストーラーの情報を取得する。
        /// </summary>
        /// <returns></returns>
        InstallerInfo GetInstallerInfo();

        /// <summary>
        /// プロダクトアップデートを一時停止する。
        /// </summary>
        /// <returns></returns>
        int SuspendProductUpdate();

        /// <summary>
        /// プロダクトアップデートを再開する。
        /// </summary>
        /// <returns></returns>
        int ResumeProductUpdate();

        /// <summary>
        /// プロダクトアップデートをキャンセルする。
        /// </summary>
        /// <returns></returns>
        int CancelProductUpdate();

        /// <summary>
        /// 認証済みのプロダクトのプロダクトコード一覧を返す。
        /// </summary>
        /// <returns>プロダクトコード一覧</returns>
        string[] GetProductCodeList();

        /// <summary>
        /// サーバからログイン情報を取得する
        /// </summary>
        /// <param name="ProductCode">プロダクトコード</param>
        /// <param name="Key">取得するKeyの値</param>
        /// <param name="Data">ログイン情報を格納したデータセット</param>
        /// <param name="ProcessID">プロセスID</param>
        /// <param name="ParamData">コマンドライン引数</param>
        /// <returns></returns>
        int GetLoginInfo(string ProductCode, int ProcessID, string[] Key, out string[] ParamData, out Hashtable Data);

        /// <summary>
        /// サーバからログイン情報を取得する
        /// </summary>
        /// <param name="ProductCode">プロダクトコード</param>
        /// <param name="Key">取得するKeyの値</param>
        /// <param name="Data">ログイン情報を格納したデータセット</param>
        /// <returns></returns>
        int GetLoginInfo2(string ProductCode, string[] Key, out Hashtable Data);
        
        /// <summary>
        /// サーバからログイン情報を取得する
        /// </summary>
        /// <param name="AccessTicket">アクセストークン</param>
        /// <param name="Key">取得するKeyの値</param>
        /// <param name="MutexKey">グローバルミューテックス名</param>
        /// <returns></returns>
        int GetMutexKey(string AccessTicket, string[] Key, out Hashtable MutexKey);

        /// <summary>
        /// グローバルミューテックスを取得し、競合状態を発生させないようにする
        /// </summary>
        /// <param name="AccessTicket">アクセストークン</param>
        /// <param name="Key">ログイン情報としてサーバに保存されているキー</param>
        /// <returns></returns>
        int SetMutex(string AccessTicket, string[] Key);

        /// <summary>
        /// グローバルミューテックスを解放する
        /// </summary>
        /// <param name="AccessTicket">アクセストークン</param>
        /// <param name="Key">ログイン情報としてサーバに保存されているキー</param>
        /// <returns></returns>
        int ReleaseMutex(string AccessTicket, string[] Key);

        /// <summary>
        /// ログイン情報を取得する
        /// </summary>
        /// <param name="AccessTicket">アクセストークン</param>
        /// <param name="Key">ログイン情報としてサーバに保存されているキー</param>
        /// <param name="Data">ログイン情報を格納したデータセット</param>
        /// <returns></returns>
        int GetData(string AccessTicket, string[] Key, out Hashtable Data);

        /// <summary>
        /// サーバにログイン情報を設定する
        /// </summary>
        /// <param name="AccessTicket">アクセストークン</param>
        /// <param name="Key">ログイン情報としてサーバに保存されているキー</param>
        /// <param name="Data">ログイン情報</param>
        /// <returns></returns>
        int SetData(string AccessTicket, string[] Key, Object[] Data);

        /// <summary>
        /// ログイン情報を削除する
        /// </summary>
        /// <param name="AccessTicket">アクセストークン</param>
        /// <param name="Key">ログイン情報としてサーバに保存されているキー</param>
        /// <returns></returns>
        int ReleaseData(string AccessTicket, string[] Key);

        /// <summary>
        /// レジストリを取得する
        /// </summary>
        /// <param name="targetProductInfo">プロダクト情報</param>
        /// <returns></returns>
        Dictionary<string, Object> GetRegistryInfo(RegistryTargetProductInfo targetProductInfo);

        /// <summary>
        /// レジストリに記述する - int型
        /// </summary>
        /// <param name="targetProductInfo">プロダクト情報</param>
        /// <param name="registryKey">キー</param>
        /// <param name="registryValue">値</param>
        /// <returns></returns>
        int SetRegistryInfo(RegistryTargetProductInfo targetProductInfo, string registryKey, int registryValue);

        /// <summary>
        /// レジストリに記述する - string型
        /// </summary>
        /// <param name="targetProductInfo">プロダクト情報</param>
        /// <param name="registryKey">キー</param>
        /// <param name="registryValue">値</param>
        /// <returns></returns>
        int SetRegistryInfo(RegistryTargetProductInfo targetProductInfo, string registryKey, string registryValue);

        /// <summary>
        /// プロダクトが起動したことを登録する
        /// </summary>
        /// <param name="productCode">プロダクトコード</param>
        /// <param name="processID">プロダクトのプロセスID</param>
        /// <returns></returns>
        int ProductStarted(string productCode, int processID);

        /// <summary>
        /// 社内コントロール部署に送るログを出力する
        /// </summary>
        /// <param name="logType">ログのタイプ</param>
        /// <param name="message">メッセージ</param>
        /// <param name="moduleName">モジュール名</param>
        /// <returns></returns>
        int WriteLog(LogType logType, string message, string moduleName);

        /// <summary>
        /// 社内コントロール部署に送るログを出力する
        /// </summary>
        /// <param name="exception">発生した例外</param>
        /// <param name="logType">ログのタイプ</param>
        /// <param name="message">メッセージ</param>
        /// <param name="moduleName">モジュール名</param>
        /// <returns></returns>
        int WriteLog(Exception exception, LogType logType, string message, string moduleName);

        /// <summary>
        /// 会社ログインを非同期に実行する
        /// </summary>
        /// <param name="companyUSBInfo">会社USBの情報</param>
        /// <returns></returns>
        int AsyncCompanyLogin(CompanyUSBInfo companyUSBInfo);

        /// <summary>
        /// 会社ログアウトを非同期に行う
        /// </summary>
        /// <returns></returns>
        int AsyncCompanyLogout();
    }
}
