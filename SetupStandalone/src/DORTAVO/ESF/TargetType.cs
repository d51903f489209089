namespace DORTAVO.ESF
{
    /// <summary>
    /// Values of InstallHeader.TargetType; NORMAL (0) is the client product, which shows dialogs
    /// and is restarted after the update.
    /// </summary>
    public class TargetType
    {
        public const int NORMAL = 0;
    }
}
