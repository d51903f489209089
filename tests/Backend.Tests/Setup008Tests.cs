/*
 * Runs the "Setup" build of Setup.exe end to end against a prepared package, with
 * SetupLogic_Core.exe started first to carry out its file and registry work. Each test puts old
 * files in the target folder and new ones in the package root, lists the entries, runs the
 * program, then checks the target files, the values under the product key and the temp folder. The
 * service is expected to end on its own once the update finishes.
 */
using System.Diagnostics;
using System.IO;
using DORTAVO.Installer;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// 008's Setup.exe, run as a process under the display with SetupLogic_Core.exe doing its file
    /// and registry work.
    /// </summary>
    public class Setup008Tests
    {
        [Fact]
        public void AnUpdateReplacesFilesWritesTheRegistryRunsItsProgramAndEndsTheService()
        {
            using (Package package = new Package("Setup"))
            {
                // Target holds the installed copy and Root the package contents; "U" entries are
                // expected to replace the installed files.
                Package.Put(package.Target, "bin/app.dll", "old");
                Package.Put(package.Root, "bin/app.dll", "new");
                Package.Put(package.Root, "bin/plugins/extra.dll", "extra");
                string mark = Path.Combine(package.Folder, "mark");
                // The script behind the "E" entry is run after the copy and writes "ran\n" to
                // mark.
                Programs.WriteMarkScript(Path.Combine(package.Root, "after.sh"), mark);
                package.Files(Package.Entry("\\bin\\app.dll", "U"), Package.Entry("\\bin\\plugins\\extra.dll", "U"), Package.Entry("\\after.sh", "E"));
                package.Header.InstallSource.RegistrySource = new[]
                {
                    new RegistrySource { TargetKey = "\\Settings", Name = "Mode", RVType = RVType.String, Data = "fast", OverWrite = true },
                    new RegistrySource { TargetKey = "\\Settings", Name = "Count", RVType = RVType.DWORD, Data = "7", OverWrite = true },
                };
                // Started before Run, since Setup.exe does its work through this process.
                Process core = Programs.StartSetupLogicCore();

                // The exit code is 0 even when the update fails (see the next test), so the
                // outcome is judged from the registry.
                Assert.Equal(0, package.Run());

                Assert.Equal("new", File.ReadAllText(Path.Combine(package.Target, "bin/app.dll")));
                Assert.Equal("extra", File.ReadAllText(Path.Combine(package.Target, "bin/plugins/extra.dll")));
                // The DWORD entry's text "7" reads back as the int 7.
                Assert.Equal(new object[] { "fast", 7 }, new[] { package.Value("\\Settings", "Mode"), package.Value("\\Settings", "Count") });
                Assert.Equal(new object[] { "2.0.0", 0, "" }, new[] { package.Value("", "CurrentVersion"), package.Value("", "ErrorCode"), package.Value("", "ErrorMessage") });
                // The package's temp folder must be left empty.
                Assert.Empty(Directory.GetFileSystemEntries(package.Temp));
                Assert.Equal("ran\n", File.ReadAllText(mark));
                // The 30-second limit turns a service that never ends into a failure rather than a
                // hang.
                Assert.True(core.WaitForExit(30000));
            }
        }

        [Fact]
        public void AFailedCopyRestoresTheBackedUpFilesAndLogsError12()
        {
            using (Package package = new Package("Setup"))
            {
                Package.Put(package.Target, "bin/app.dll", "old");
                Package.Put(package.Root, "bin/app.dll", "new");
                package.Files(Package.Entry("\\bin\\app.dll", "U"), Package.Entry("\\bin\\missing.dll", "U"));
                Process core = Programs.StartSetupLogicCore();

                // The run still exits with 0; the failure only shows in the registry.
                Assert.Equal(0, package.Run());

                // app.dll holds "old" again, so the backup was restored after the failed copy.
                Assert.Equal("old", File.ReadAllText(Path.Combine(package.Target, "bin/app.dll")));
                Assert.Equal(InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, package.Value("", "ErrorCode"));
                // The message names the failed file as the target path joined to the entry with a
                // backslash.
                Assert.Contains(package.Target + "\\bin\\missing.dll", (string)package.Value("", "ErrorMessage"));
                Assert.Equal(package.Header.PackageCode, package.Value("", "PackageCode"));
                // A failed update writes no CurrentVersion.
                Assert.Null(package.Value("", "CurrentVersion"));
                Assert.True(core.WaitForExit(30000));
            }
        }
    }
}
