/*
 * Declares the calls an update program makes: file and directory changes, registry lookups and
 * writes, service control and process handling. Results come back as status enums or, for service
 * and process calls, plain int codes whose meaning the interface leaves undefined.
 */
namespace DORTAVO.Installer.Remoting
{
    /// <summary>
    /// アップデートプログラム用のリモートインタフェース
    /// </summary>
    public interface ISetupRemoteSerivce
    {
        DirectoryStatus CreateDirectory(string TargetPath);

        DirectoryStatus DeleteDirectory(string TargetPath);

        DirectoryStatus SetDirectoryAttribute(string SourcePath, string TargetPath);

        /// <summary>
        /// Among the file calls only CopyFile takes an Overwrite flag; MoveFile has none.
        /// </summary>
        FileStatus CopyFile(string SourceFilePath, string TargetFilePath, bool Overwrite);

        FileStatus MoveFile(string SourceFilePath, string TargetFilePath);

        FileStatus DeleteFile(string TargetFilePath);

        string GetProductRootPath(string RegistryKeyPath);

        string GetPMCProcessPath(string RegistryKeyPath);

        RegistryStatus SetUpdateVersion(string RegistryRootName, string TargetVersion, int UpdateType, string GroupCode, int PatchStopSwitch, bool Overwrite);

        RegistryStatus SetInstallerLog(string RegistryRootName, int ErrorCode, string ErrorMessage, string PackageCode, bool Overwrite);

        RegistryStatus SetKeyValue(string RegistryKeyPath, string KeyName, string KeyValue, bool IsDWORD, bool Overwrite);

        int StartService(string ServiceName);

        int StopService(string ServiceName);

        int RunProcessAsService(string ExecutableFilePath);

        int ActivateProcess(int ProcessID);

        /// <summary>
        /// Takes no process ID, unlike ActivateProcess.
        /// </summary>
        int TerminateProcess();
    }
}
