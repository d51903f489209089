using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Finds the built programs of this tree and starts them under Mono, as a user would.
    /// </summary>
    public static class Programs
    {
        private static readonly DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>Root of the source tree (the test runs from tests/Backend.Tests/bin/&lt;configuration&gt;/net48).</summary>
        public static readonly string Root = output.Parent.Parent.Parent.Parent.Parent.FullName;

        public static readonly string PortFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SampleVendor");

        public static readonly string SetupPortFile = Path.Combine(PortFolder, "Setup", "RemotePort.bl");

        /// <summary>Full path of a built program: &lt;part&gt;/bin/&lt;configuration&gt;/net48/&lt;file&gt;.</summary>
        public static string Built(string part, string file)
        {
            return Path.Combine(Root, part, "bin", output.Parent.Name, "net48", file);
        }

        /// <summary>Starts a program under Mono; its output is read and dropped.</summary>
        public static Process Start(string program, string arguments = "", string workingDirectory = null)
        {
            Process process = Process.Start(Info(program, arguments, workingDirectory));
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Runs a console program under Mono to its end and returns what it wrote.</summary>
        public static string Run(string program, string arguments, out int exitCode)
        {
            using (Process process = Process.Start(Info(program, arguments, null)))
            {
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        private static ProcessStartInfo Info(string program, string arguments, string workingDirectory)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(program),
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            return info;
        }

        /// <summary>Starts SetupLogic_Core.exe and waits until it has written its port file.</summary>
        public static Process StartSetupLogicCore()
        {
            File.Delete(SetupPortFile);
            Process process = Start(Built("SetupLogic_Core", "SetupLogic_Core.exe"));
            WaitFor(() => File.Exists(SetupPortFile) && new FileInfo(SetupPortFile).Length > 0, "the SetupLogic_Core port file");
            return process;
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) { throw new TimeoutException("waited in vain for " + what); }
                Thread.Sleep(100);
            }
        }

        /// <summary>Writes an executable shell script that appends a line to a mark file.</summary>
        public static void WriteMarkScript(string path, string markFile)
        {
            File.WriteAllText(path, "#!/bin/sh\nsleep 1\necho ran >> '" + markFile + "'\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }
    }
}
