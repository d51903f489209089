/*
 * Registry outcome codes; unlike the file and directory enums, Unknown is 3.
 */
namespace DORTAVO.Installer.Remoting
{
    public enum RegistryStatus
    {
        Success = 0,
        Exist = 1,
        NotExist = 2,
        Unknown = 3
    }
}
