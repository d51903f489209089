/*
 * Tests SetupLogic_Core.exe through the same remoting proxy from ServiceFactory that Setup.exe
 * uses. A single process, held by a class fixture, serves all tests. WrittenOrder sorts the tests
 * into source order so that TerminateProcess, which ends that process, runs last. Each test
 * instance gets its own temp folder and HKEY_LOCAL_MACHINE key name, which Dispose removes. The
 * tests cover file and folder operations with their status codes, product paths read from the
 * registry, registry writes, running a program and ending the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using DORTAVO.Installer.Remoting;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Backend.Tests
{
    /// <summary>
    /// One SetupLogic_Core.exe for all the service tests: 004's ServiceFactory keeps its proxy, and
    /// Mono's TCP channel its pooled connection, so a restarted service would meet a closed one.
    /// </summary>
    public sealed class SetupLogicCoreProcess : IDisposable
    {
        /// <summary>
        /// xUnit creates the fixture before the first test instance, so the process is already
        /// starting when the proxy is first used.
        /// </summary>
        public readonly Process Process = Programs.StartSetupLogicCore();

        public void Dispose()
        {
            // After the last test the process has normally exited already, so Kill runs only if a
            // run stopped early. WaitForExit makes sure it is gone before the fixture is dropped.
            if (!Process.HasExited) { Process.Kill(); }
            Process.WaitForExit();
        }
    }

    /// <summary>Runs a class's tests in the order they are written.</summary>
    public class WrittenOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Method metadata tokens rise in declaration order within a type, so sorting by them
            // gives the written order. The cast assumes reflection-based test discovery.
            return testCases.OrderBy(test => ((ReflectionMethodInfo)test.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }

    /// <summary>
    /// SetupLogic_Core.exe (006) as Setup.exe reaches it: through 004's ServiceFactory and the port
    /// file the service writes.
    /// </summary>
    [TestCaseOrderer("Backend.Tests.WrittenOrder", "Backend.Tests")]
    public class SetupLogicCoreTests : IClassFixture<SetupLogicCoreProcess>, IDisposable
    {
        /// <summary>
        /// Each test instance asks for the proxy again; it reaches the one shared process.
        /// </summary>
        private readonly ISetupRemoteSerivce service = ServiceFactory.GetInstance().GetRemoteService();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "core" + Guid.NewGuid().ToString("N"));
        private readonly string root = "BackendTestsCore" + Guid.NewGuid().ToString("N");

        private readonly SetupLogicCoreProcess core;

        public SetupLogicCoreTests(SetupLogicCoreProcess core)
        {
            this.core = core;
            // Created up front so every path from In has an existing parent.
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The false argument avoids an exception for the tests that never create the key.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\" + root, false);
            if (Directory.Exists(folder)) { new DirectoryInfo(folder).Delete(true); }
        }

        private string In(string name)
        {
            return Path.Combine(folder, name);
        }

        /// <summary>Writes the product key's values and closes it, so that the service sees them.</summary>
        private void Product(string installDirectory, string startAppName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + root))
            {
                key.SetValue("InstallDirectory", installDirectory);
                // A null name removes StartAppName so the missing-value case can be set up; the
                // false argument avoids an exception when it is already absent.
                if (startAppName == null) { key.DeleteValue("StartAppName", false); }
                else { key.SetValue("StartAppName", startAppName); }
            }
        }

        [Fact]
        public void FilesAndFoldersAreCreatedCopiedMovedAndDeleted()
        {
            // The service is given a backslash path, and the test expects it to create the nested
            // a/b folders on this platform.
            Assert.Equal(DirectoryStatus.Success, service.CreateDirectory(In("a\\b")));
            Assert.True(Directory.Exists(In("a/b")));
            File.WriteAllText(In("new.txt"), "new");
            File.WriteAllText(In("a/b/old.txt"), "old");

            // Copying onto an existing file with overwrite false gives InUse and leaves the old
            // content in place.
            Assert.Equal(FileStatus.InUse, service.CopyFile(In("new.txt"), In("a\\b\\old.txt"), false));
            Assert.Equal("old", File.ReadAllText(In("a/b/old.txt")));
            Assert.Equal(FileStatus.Success, service.CopyFile(In("new.txt"), In("a\\b\\old.txt"), true));
            Assert.Equal("new", File.ReadAllText(In("a/b/old.txt")));

            Assert.Equal(FileStatus.Success, service.MoveFile(In("new.txt"), In("a\\moved.txt")));
            Assert.False(File.Exists(In("new.txt")));
            Assert.Equal("new", File.ReadAllText(In("a/moved.txt")));

            Assert.Equal(FileStatus.Success, service.DeleteFile(In("a\\moved.txt")));
            Assert.False(File.Exists(In("a/moved.txt")));

            Directory.CreateDirectory(In("c"));
            // Only the status is checked; the destination folder has to exist beforehand.
            Assert.Equal(DirectoryStatus.Success, service.SetDirectoryAttribute(In("a"), In("c")));

            // A read-only file inside the folder must not stop DeleteDirectory from removing the
            // whole tree.
            new FileInfo(In("a/b/old.txt")).Attributes = FileAttributes.ReadOnly;
            Assert.Equal(DirectoryStatus.Success, service.DeleteDirectory(In("a")));
            Assert.False(Directory.Exists(In("a")));
        }

        [Fact]
        public void MissingSourcesAndFoldersGiveTheirStatus()
        {
            Assert.Equal(FileStatus.NotExist, service.CopyFile(In("none.txt"), In("copy.txt"), true));
            Assert.Equal(FileStatus.NotExist, service.MoveFile(In("none.txt"), In("moved.txt")));
            // Deleting a missing file counts as Success, unlike copy and move, which report
            // NotExist.
            Assert.Equal(FileStatus.Success, service.DeleteFile(In("none.txt")));
            Assert.Equal(DirectoryStatus.NotExist, service.DeleteDirectory(In("none")));
            // A missing source folder here gives Unknown, not NotExist.
            Assert.Equal(DirectoryStatus.Unknown, service.SetDirectoryAttribute(In("none"), folder));
        }

        [Fact]
        public void ProductPathsAreReadFromTheProductKey()
        {
            Product("/opt/product", "PMC.exe");
            // These calls take the full SOFTWARE path, while SetUpdateVersion and SetInstallerLog
            // below take the bare key name.
            Assert.Equal("/opt/product", service.GetProductRootPath("SOFTWARE\\" + root));
            // The path is InstallDirectory, a backslash and StartAppName: "/opt/product" + "\\" +
            // "PMC.exe".
            Assert.Equal("/opt/product\\PMC.exe", service.GetPMCProcessPath("SOFTWARE\\" + root));

            Product("/opt/product\\", "PMC.exe");
            // A trailing backslash on the directory is not doubled.
            Assert.Equal("/opt/product\\PMC.exe", service.GetPMCProcessPath("SOFTWARE\\" + root));

            Product("/opt/product", null);
            // A missing StartAppName, or a missing product key, gives an empty string rather than
            // an error.
            Assert.Equal("", service.GetPMCProcessPath("SOFTWARE\\" + root));
            Assert.Equal("", service.GetProductRootPath("SOFTWARE\\" + root + "\\none"));
            Assert.Equal("", service.GetPMCProcessPath("SOFTWARE\\" + root + "\\none"));
        }

        [Fact]
        public void RegistryValuesVersionAndInstallerLogAreWritten()
        {
            Product("/opt/product", null);
            string sub = "SOFTWARE\\" + root + "\\Settings";

            // With both flags false, the second write leaves "first" in place.
            Assert.Equal(RegistryStatus.Success, service.SetKeyValue(sub, "Name", "first", false, false));
            Assert.Equal(RegistryStatus.Success, service.SetKeyValue(sub, "Name", "second", false, false));
            // With both flags true, the text "42" is stored as a number and reads back as the int
            // 42.
            Assert.Equal(RegistryStatus.Success, service.SetKeyValue(sub, "Count", "42", true, true));
            // Update type 0 writes CurrentVersion, and switch 1 stores CommonPatchStopFlag as 1.
            Assert.Equal(RegistryStatus.Success, service.SetUpdateVersion(root, "3.0", 0, null, 1, true));
            Assert.Equal(RegistryStatus.Success, service.SetInstallerLog(root, 12, "failed", "PKG", true));

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sub))
            {
                Assert.Equal("first", key.GetValue("Name"));
                Assert.Equal(42, key.GetValue("Count"));
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + root))
            {
                Assert.Equal(new object[] { "3.0", 1, 12, "failed", "PKG" },
                    new[] { key.GetValue("CurrentVersion"), key.GetValue("CommonPatchStopFlag"), key.GetValue("ErrorCode"), key.GetValue("ErrorMessage"), key.GetValue("PackageCode") });
            }

            // Update type 2 writes CU_CurrentVersion instead; the next call replaces PackageCode
            // with PKG2.
            Assert.Equal(RegistryStatus.Success, service.SetUpdateVersion(root, "3.1", 2, null, 0, false));
            Assert.Equal(RegistryStatus.Success, service.SetInstallerLog(root, 0, "", "PKG2", false));
            Assert.Equal(new object[] { "3.1", "PKG2" }, new[] { Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + root, "CU_CurrentVersion", null), Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + root, "PackageCode", null) });

            // A product key that doesn't exist gives NotExist from both calls.
            Assert.Equal(RegistryStatus.NotExist, service.SetUpdateVersion(root + "\\none", "3.0", 0, null, 0, true));
            Assert.Equal(RegistryStatus.NotExist, service.SetInstallerLog(root + "\\none", 0, "", "", true));
        }

        [Fact]
        public void RunProcessAsServiceWaitsForTheProgram()
        {
            Programs.WriteMarkScript(In("run.sh"), In("mark"));

            // The call returns only after the script ends, since the mark file is read straight
            // away.
            Assert.Equal(0, service.RunProcessAsService(In("run.sh")));
            Assert.Equal("ran\n", File.ReadAllText(In("mark")));
            // A program that doesn't exist gives 2.
            Assert.Equal(2, service.RunProcessAsService(In("none.sh")));
        }

        /// <summary>Last, since it ends the service the other tests use.</summary>
        [Fact]
        public void TerminateProcessEndsTheService()
        {
            try
            {
                // The answer may never arrive if the service exits first, so a RemotingException
                // is tolerated.
                Assert.Equal(0, service.TerminateProcess());
            }
            catch (RemotingException)
            {
                // The service may end before its answer is sent; Setup.exe ignores this too.
            }

            // The service must end by itself with exit code 0; the fixture's Dispose then finds it
            // exited and skips Kill.
            Assert.True(core.Process.WaitForExit(30000));
            Assert.Equal(0, core.Process.ExitCode);
        }
    }
}
