/*
 * Runs the "SetupStandalone" build end to end with no service process, so file copies, registry
 * values, the group version, the patch stop flag and the error values all come from the program
 * itself. Each test arranges the target folder and package root, runs the program, and checks the
 * target folder and the product key.
 */
using System.IO;
using DORTAVO.Installer;
using Xunit;

namespace Backend.Tests
{
    /// <summary>009's Setup.exe, run as a process under the display, doing the update on its own.</summary>
    public class Setup009Tests
    {
        [Fact]
        public void AnUpdateReplacesFilesAndWritesTheRegistryAndGroupVersion()
        {
            using (Package package = new Package("SetupStandalone"))
            {
                Package.Put(package.Target, "bin/app.dll", "old");
                Package.Put(package.Root, "bin/app.dll", "new");
                Package.Put(package.Root, "lib/extra.dll", "extra");
                package.Files(Package.Entry("\\bin\\app.dll", "U"), Package.Entry("\\lib\\extra.dll", "U"));
                package.Header.InstallSource.RegistrySource = new[]
                {
                    new RegistrySource { TargetKey = "\\Settings", Name = "Mode", RVType = RVType.String, Data = "fast", OverWrite = true },
                    new RegistrySource { TargetKey = "", Name = "Count", RVType = RVType.DWORD, Data = "7", OverWrite = true },
                };
                package.Header.UpdateType = 1;
                package.Header.GroupCode = "G1";
                package.Header.PatchStopSwitch = 1;

                // Exit code 0 again says nothing of success; the registry checks below decide it.
                Assert.Equal(0, package.Run());

                Assert.Equal("new", File.ReadAllText(Path.Combine(package.Target, "bin/app.dll")));
                Assert.Equal("extra", File.ReadAllText(Path.Combine(package.Target, "lib/extra.dll")));
                // An empty TargetKey writes at the product key itself, and the DWORD text "7"
                // reads back as the int 7.
                Assert.Equal(new object[] { "fast", 7 }, new[] { package.Value("\\Settings", "Mode"), package.Value("", "Count") });
                // Update type 1 with group G1 records "G1=2.0.0" in GU_CurrentVersion and leaves
                // CurrentVersion unset; PatchStopSwitch 1 stores the flag 1.
                Assert.Equal(new object[] { "G1=2.0.0", 1, null }, new[] { package.Value("", "GU_CurrentVersion"), package.Value("", "CommonPatchStopFlag"), package.Value("", "CurrentVersion") });
                // Success leaves a 0 error code and empty message and package code.
                Assert.Equal(new object[] { 0, "", "" }, new[] { package.Value("", "ErrorCode"), package.Value("", "ErrorMessage"), package.Value("", "PackageCode") });
                Assert.Empty(Directory.GetFileSystemEntries(package.Temp));
            }
        }

        [Fact]
        public void AMissingTargetFolderCopiesNothingAndLogsError2()
        {
            using (Package package = new Package("SetupStandalone"))
            {
                Package.Put(package.Root, "bin/app.dll", "new");
                package.Files(Package.Entry("\\bin\\app.dll", "U"));
                // Removing the target folder makes the missing-target case.
                Directory.Delete(package.Target);

                Assert.Equal(0, package.Run());

                // The program must not create the missing target folder.
                Assert.False(Directory.Exists(package.Target));
                Assert.Equal(InstallErrorCode.INSTALL_ERROR_TARGET_NOT_FOUND, package.Value("", "ErrorCode"));
                Assert.Contains(package.Target, (string)package.Value("", "ErrorMessage"));
                // A failed update records no group version.
                Assert.Null(package.Value("", "GU_CurrentVersion"));
            }
        }
    }
}
