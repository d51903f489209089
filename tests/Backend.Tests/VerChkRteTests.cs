/*
 * Runs the built VerChkRTE.exe against a config file and a registry key unique to each test
 * instance, then checks the exit code, console output, registry values and log it leaves. The
 * constructor writes the config and saves any existing DrvPkgVersion. Each test seeds the registry
 * through Product, runs the program through Run, and reads results back with Value. Dispose
 * removes the unique tree and restores or removes the driver value.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// VerChkRTE.exe (005) run as a process with a configuration file of the test's own, named by
    /// /configName.
    /// </summary>
    public class VerChkRteTests : IDisposable
    {
        private const string DriverKey = "SOFTWARE\\Aladdin Knowledge Systems\\HASP\\Driver\\Installer";
        /// <summary>
        /// A fresh root per instance keeps tests apart from each other and from real product keys;
        /// Dispose deletes the whole tree.
        /// </summary>
        private readonly string root = "BackendTestsVerChk" + Guid.NewGuid().ToString("N");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "verchk" + Guid.NewGuid().ToString("N"));
        private readonly string config;
        /// <summary>
        /// Null when DrvPkgVersion did not exist before the test; Dispose uses this to decide
        /// between restoring and removing.
        /// </summary>
        private readonly object driverVersion;

        public VerChkRteTests()
        {
            Directory.CreateDirectory(folder);
            config = Path.Combine(folder, "test.config");
            // The CurrentVersion/TargetVersion pair 2.0.0/2.0.1 matches what the first test seeds,
            // and FixedVersion 1.9.9 is the value it expects written back.
            File.WriteAllText(config, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
                "    <add key=\"RegistryPath\" value=\"SOFTWARE\\" + root + "\\PMC\" />\n" +
                "    <add key=\"CurrentVersion\" value=\"2.0.0\" />\n    <add key=\"TargetVersion\" value=\"2.0.1\" />\n    <add key=\"FixedVersion\" value=\"1.9.9\" />\n" +
                "  </appSettings>\n</configuration>\n");
            driverVersion = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + DriverKey, "DrvPkgVersion", null);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\" + root, false);
            // With no earlier value, the tree is deleted from its top-level key under SOFTWARE
            // down; otherwise only the saved value is put back.
            if (driverVersion == null) { Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Aladdin Knowledge Systems", false); }
            else { Registry.SetValue("HKEY_LOCAL_MACHINE\\" + DriverKey, "DrvPkgVersion", driverVersion); }
            Directory.Delete(folder, true);
        }

        private void Product(string currentVersion, string targetVersion, string drvPkgVersion)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + root + "\\PMC"))
            {
                // VerChkRTE.log is read from this folder after a run.
                key.SetValue("InstallDirectory", folder);
                key.SetValue("CurrentVersion", currentVersion);
                key.SetValue("TargetVersion", targetVersion);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DriverKey))
            {
                key.SetValue("DrvPkgVersion", drvPkgVersion);
            }
        }

        private string Run(string options, out int exitCode)
        {
            // The config path is quoted so spaces in the temp path stay one argument.
            return Programs.Run(Programs.Built("VerChkRTE", "VerChkRTE.exe"), "/configName \"" + config + "\" " + options, out exitCode);
        }

        private object Value(string name)
        {
            // Only used after Product has created the key; OpenSubKey returns null for a missing
            // key.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + root + "\\PMC"))
            {
                return key.GetValue(name);
            }
        }

        [Fact]
        public void AnOldDriverGetsTheConfiguredVersionsFixedAndLogged()
        {
            Product("2.0.0", "2.0.1", "7.100");

            Run("", out int exitCode);

            Assert.Equal(0, exitCode);
            // The seeded versions match the configured pair, so both become 1.9.9 and the old
            // values are kept under '#' names.
            Assert.Equal(new object[] { "1.9.9", "1.9.9", "2.0.0", "2.0.1" }, new[] { Value("CurrentVersion"), Value("TargetVersion"), Value("#CurrentVersion"), Value("#TargetVersion") });
            // Expected form is "<OS version>/7.100".
            Assert.Equal(Environment.OSVersion.Version + "/7.100", Value("ErrorMessage"));
            Assert.Contains("VerChkRTE", (string)Value("#FixPMCv2"));
            Assert.Contains("CurrentVersion(Fixed)=1.9.9", File.ReadAllText(Path.Combine(folder, "VerChkRTE.log")));
        }

        [Fact]
        public void VersionsMatchingNoneAreLeftEvenWhenForced()
        {
            // 3.0.0/3.0.1 differ from the configured pair, so even /forceFix changes nothing and
            // writes no #FixPMCv2.
            Product("3.0.0", "3.0.1", "7.110");

            string output = Run("/forceFix", out int exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("** 対応の必要はありません **", output);
            Assert.Equal(new object[] { "3.0.0", "3.0.1", null }, new[] { Value("CurrentVersion"), Value("TargetVersion"), Value("#FixPMCv2") });
        }

        [Fact]
        public void AMissingProductKeyEndsWithCode1()
        {
            // Product is not called, so the PMC key under root does not exist.
            string output = Run("", out int exitCode);

            Assert.Equal(1, exitCode);
            Assert.Contains("がインストールされていません。", output);
        }
    }
}
