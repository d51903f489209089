namespace DORTAVO.Remoting
{
    /// <summary>
    /// リモーティングに設定するオブジェクトの名前を保持するクラス
    /// </summary>
    public class ServiceName
    {
        /// <summary>
        /// サービス名を保持する
        /// </summary>
        public const string Name = "PMCRemoteService";
    }
}
