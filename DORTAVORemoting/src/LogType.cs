namespace DORTAVO.Remoting
{
    /// <summary>
    /// ログの種類
    /// </summary>
    public enum LogType
    {
        /// デバッグ
        Debug,    
   
        /// 致命的
        Fatal,
   
        /// エラー
        Error,

        /// INFO
        Info,
    }
}
