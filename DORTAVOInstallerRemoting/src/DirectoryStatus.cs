/*
 * Outcome codes for directory operations, with Success as zero and every value pinned explicitly.
 */
namespace DORTAVO.Installer.Remoting
{
    /// <summary>
    /// ディレクトリ操作時の状態を表すEnum
    /// </summary>
    public enum DirectoryStatus
    {
        Success = 0,
        Exist = 1,
        NotExist = 2,
        InUse = 3,
        NoPermission = 4,
        Unknown = 5
    }
}
