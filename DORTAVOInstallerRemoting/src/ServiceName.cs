namespace DORTAVO.Installer.Remoting
{
    /// <summary>
    /// Remott Object名を指定します。
    /// </summary>
    public class ServiceName
    {
        /// <summary>
        /// Remote Object名
        /// </summary>
        public const string Name = "SetupRemoteService";
    }
}
