namespace DORTAVO.Installer
{
    /// <summary>
    /// Values of InstallHeader.TargetType; UI (0) is the client product, which shows dialogs and
    /// is restarted after the update.
    /// </summary>
    public class InstallTargetType
    {
        public const int UI = 0;
    }
}
