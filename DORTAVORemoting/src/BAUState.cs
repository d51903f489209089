namespace DORTAVO.Remoting
{
    /// <summary>
    /// アップデート状態
    /// </summary>
    public enum BAUState
    {
        /// none
        None,
        /// 成功
        Success,  
        /// キャンセル
        Cancel,  
        /// リトライ回数MAX
        MaxCount,
        /// ダウンロード失敗
        DownloadFailed,
        /// インストール失敗
        InstallerFailed,
        /// 原因不明のエラー（基本的に起こるはずのない状態）
        UnknownError       
    }
}
