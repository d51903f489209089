using System;
using System.Diagnostics;
using System.IO;
using DORTAVO.Installer;
using Microsoft.Win32;

namespace Backend.Tests
{
    /// <summary>
    /// An update package laid out for one of the Setup.exe programs: a copy of the built program
    /// with InstallerData.xml beside it, the package folder, the product's target folder and its
    /// registry key, all of the test's own.
    /// </summary>
    public sealed class Package : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "package" + Guid.NewGuid().ToString("N"));
        public readonly string RegistryRoot = "BackendTestsProduct" + Guid.NewGuid().ToString("N");
        public readonly InstallHeader Header;
        private readonly string setupFolder;

        /// <param name="part">Setup (the package folder beside the program's folder) or SetupStandalone (inside it)</param>
        public Package(string part)
        {
            setupFolder = Path.Combine(Folder, "setup");
            Directory.CreateDirectory(Path.Combine(Folder, "run"));
            Directory.CreateDirectory(Target);
            string built = Path.GetDirectoryName(Programs.Built(part, "Setup.exe"));
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(setupFolder, file.Substring(built.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Root = Path.Combine(part == "Setup" ? Folder : setupFolder, "Pkg");
            Directory.CreateDirectory(Root);
            Header = new InstallHeader { RegistryRoot = RegistryRoot, RootFolderName = "Pkg", ProductCode = "P01", ProductName = "Sample", TargetType = 2, TargetVersion = "2.0.0", InstallSource = new InstallSource() };
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + RegistryRoot))
            {
                key.SetValue("InstallDirectory", Target);
            }
        }

        /// <summary>The package folder (RootFolderName).</summary>
        public readonly string Root;

        /// <summary>The product's install directory.</summary>
        public string Target { get { return Path.Combine(Folder, "target"); } }

        /// <summary>The current directory of the run, where the program makes TEMP.</summary>
        public string Temp { get { return Path.Combine(Folder, "run", "TEMP"); } }

        /// <summary>Writes a file under a folder, making its folders.</summary>
        public static string Put(string folder, string relativePath, string text)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Files(params FileSource[] files)
        {
            Header.InstallSource.FileSource = files;
        }

        public static FileSource Entry(string source, string action)
        {
            return new FileSource { TargetFilePath = source, FileAction = action };
        }

        /// <summary>Saves InstallerData.xml beside the program, runs it under Mono and returns its exit code.</summary>
        public int Run()
        {
            Header.Serialize(setupFolder, "InstallerData.xml");
            Process setup = Programs.Start(Path.Combine(setupFolder, "Setup.exe"), "", Path.Combine(Folder, "run"));
            if (!setup.WaitForExit(120000))
            {
                setup.Kill();
                throw new TimeoutException("Setup.exe did not end");
            }
            return setup.ExitCode;
        }

        public object Value(string subKey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + RegistryRoot + subKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\" + RegistryRoot, false);
            if (Directory.Exists(Folder)) { Directory.Delete(Folder, true); }
        }
    }
}
