/*
 * Tests that an InstallHeader round-trips through its XML file and that its registry methods write
 * the expected values under HKEY_LOCAL_MACHINE\SOFTWARE. xUnit builds a new instance for every
 * test, so each test gets a freshly created, uniquely named key and temp folder, and Dispose
 * removes both afterwards. Value reads one value back from that key. Header builds a header aimed
 * at it with target version 2.0, so every version string a test expects is derived from that.
 */
using System;
using System.IO;
using DORTAVO.Installer;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// 003's InstallHeader: the package header saved as XML and the values it writes under the
    /// product key in HKEY_LOCAL_MACHINE.
    /// </summary>
    public class InstallHeaderTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps each test's key apart, so parallel tests or leftovers from an
        /// aborted run never share values.
        /// </summary>
        private readonly string root = "BackendTestsHeader" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Not created here; only the serialize test writes into it, and Dispose deletes it only if
        /// it exists.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "header" + Guid.NewGuid().ToString("N"));

        public InstallHeaderTests()
        {
            // Creating the key up front lets Value open it even when a test wrote nothing, so an
            // absent value comes back as null instead of the open failing.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + root).Close();
        }

        public void Dispose()
        {
            // The false argument stops an exception if the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\" + root, false);
            if (Directory.Exists(folder)) { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Opens a new handle on every call, so it sees values the header wrote through its own
        /// handles; GetValue yields null for a name that isn't there.
        /// </summary>
        private object Value(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + root))
            {
                return key.GetValue(name);
            }
        }

        /// <summary>
        /// RegistryRoot takes the bare key name, while Value reads under SOFTWARE, so the header is
        /// expected to add that prefix itself.
        /// </summary>
        private InstallHeader Header(int updateType, string groupCode, int patchStopSwitch)
        {
            return new InstallHeader { RegistryRoot = root, TargetVersion = "2.0", UpdateType = updateType, GroupCode = groupCode, PatchStopSwitch = patchStopSwitch };
        }

        [Fact]
        public void SerializeThenDeserializeKeepsEntriesButNotUserManageType()
        {
            InstallHeader header = Header(1, "G1", 2);
            header.ProductCode = "P01";
            header.TargetType = 2;
            header.UserManageType = 7;
            header.InstallSource = new InstallSource
            {
                FileSource = new[] { new FileSource { TargetFilePath = "\\bin\\a.dll", FileAction = "U" } },
                RegistrySource = new[] { new RegistrySource { TargetKey = "\\Sub", Name = "Count", RVType = RVType.DWORD, Data = "5", OverWrite = true } }
            };

            // Serialize takes the folder and file name separately, and Deserialize takes the
            // joined path.
            header.Serialize(folder, "InstallerData.xml");
            InstallHeader loaded = InstallHeader.Deserialize(Path.Combine(folder, "InstallerData.xml"));

            // PackageCode is never set here, so this only checks that whatever value the header
            // holds comes back unchanged.
            Assert.Equal(header.PackageCode, loaded.PackageCode);
            Assert.Equal(new object[] { "P01", root, 2, 1, "G1", 2 }, new object[] { loaded.ProductCode, loaded.RegistryRoot, loaded.TargetType, loaded.UpdateType, loaded.GroupCode, loaded.PatchStopSwitch });
            Assert.Equal("\\bin\\a.dll", Assert.Single(loaded.InstallSource.FileSource).TargetFilePath);
            RegistrySource registry = Assert.Single(loaded.InstallSource.RegistrySource);
            Assert.Equal(new object[] { "\\Sub", "Count", RVType.DWORD, "5", true }, new object[] { registry.TargetKey, registry.Name, registry.RVType, registry.Data, registry.OverWrite });
            // UserManageType was set to 7 but loads as 0, the int default, so it is expected to
            // stay out of the XML.
            Assert.Equal(0, loaded.UserManageType);
        }

        [Fact]
        public void SetUpdateVersionWritesTheValueOfItsUpdateType()
        {
            // Two headers of different update types each write their own value. A zero
            // PatchStopSwitch must write no flag at all.
            Header(0, null, 0).SetUpdateVersion();
            Header(5, null, 0).SetUpdateVersion();

            Assert.Equal("2.0", Value("CurrentVersion"));
            Assert.Equal("2.0", Value("CU_CurrentVersion"));
            Assert.Null(Value("GU_CurrentVersion"));
            Assert.Null(Value("CommonPatchStopFlag"));
        }

        [Fact]
        public void SetUpdateVersionOfAGroupReplacesItsEntryOrAppendsIt()
        {
            Header(1, "B", 0).SetUpdateVersion();
            Assert.Equal("B=2.0", Value("GU_CurrentVersion"));

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + root, true))
            {
                // Seeds a list with a space after a comma and a malformed entry that has no '='.
                key.SetValue("GU_CurrentVersion", "A=1.0, B=1.5,broken");
            }
            // From "A=1.0, B=1.5,broken", B's version is replaced in place, keeping its leading
            // space, and the entry without '=' is dropped, giving "A=1.0, B=2.0".
            Header(1, "B", 0).SetUpdateVersion();
            Assert.Equal("A=1.0, B=2.0", Value("GU_CurrentVersion"));

            // C has no entry yet, so ",C=2.0" is appended with no space after the comma.
            Header(1, "C", 0).SetUpdateVersion();
            Assert.Equal("A=1.0, B=2.0,C=2.0", Value("GU_CurrentVersion"));
        }

        [Fact]
        public void PatchStopSwitchOneSetsTheFlagAndTwoClearsIt()
        {
            Header(0, null, 1).SetUpdateVersion();
            // The flag is stored as a DWORD, so it reads back as the int 1.
            Assert.Equal(1, Value("CommonPatchStopFlag"));

            Header(0, null, 2).SetUpdateVersion();
            // Switch 2 writes 0 rather than deleting the value.
            Assert.Equal(0, Value("CommonPatchStopFlag"));
        }

        [Fact]
        public void InstallErrorInfoIsClearedByInstallSuccess()
        {
            InstallHeader header = Header(0, null, 0);

            header.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "in use");
            // The error code is stored as the number 12, and PackageCode comes from the header
            // itself.
            Assert.Equal(new object[] { 12, "in use", header.PackageCode }, new[] { Value("ErrorCode"), Value("ErrorMessage"), Value("PackageCode") });

            header.SetInstallSuccess();
            // On success the three values are overwritten with 0 and empty strings, not removed.
            Assert.Equal(new object[] { 0, "", "" }, new[] { Value("ErrorCode"), Value("ErrorMessage"), Value("PackageCode") });
        }
    }
}
