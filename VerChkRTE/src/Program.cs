/*
 * Checks a licensing driver install and, when needed, rewrites two version values under a
 * configured HKLM registry key. Settings come from the application config, which can be swapped
 * with /configName. Main reads the registry values and the driver package version, then redirects
 * the log file into the install directory. If the OS is too old, the driver package too old, or
 * /forceFix is given, any version matching the configured current or target value is replaced with
 * the fixed value. The old values are backed up under '#'-prefixed names.
 */
using Microsoft.Win32;

using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Principal;

using log4net;

namespace VerChkRTE
{
    class Program
    {
        /// <summary>
        /// Each setting property below reads from this field on every access, so SelectConfig must
        /// run before any of them is used.
        /// </summary>
        private static Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        private static string NON_INTERACTIVE { get { return config.AppSettings.Settings["NonInteractive"]?.Value; } }
        private static string REGISTRY_PATH { get { return config.AppSettings.Settings["RegistryPath"]?.Value; } }
        private static string CURRENT_VERSION { get { return config.AppSettings.Settings["CurrentVersion"]?.Value; } }
        private static string TARGET_VERSION { get { return config.AppSettings.Settings["TargetVersion"]?.Value; } }
        private static string FIXED_VERSION { get { return config.AppSettings.Settings["FixedVersion"]?.Value; } }

        private static RegistryKey regkey;
        private static ILog logger;
        /// <summary>
        /// The OS passes only from 6.3 up: 6.1 fails because minor 1 is not above 2, 6.3 passes,
        /// and any major version of 7 or more passes.
        /// </summary>
        private static bool IsSupportedOS(Version osVersion)
        {
            if (osVersion.Major < 6) return false;
            if (osVersion.Major > 6) return true;
            return 2 < osVersion.Minor;
        }
        /// <summary>
        /// Versions up to 7.100 count as illegal, so "7.60" (minor 60) is illegal and "7.101" is
        /// not. A null or unparsable string makes the constructor throw, and the catch turns that
        /// into false.
        /// </summary>
        private static bool IsIllegalRTM(string drvPkgVersion)
        {
            bool isIllegal = false;
            try
            {
                isIllegal = new Version(drvPkgVersion) <= new Version("7.100");
            }
            catch
            { /* void */ }
            return isIllegal;
        }
        static int Main(string[] args)
        {
            // Must come first, because the static config field is what every setting property
            // reads.
            SelectConfig(GetOptionValue(args, "/configName"));
            bool nonInteractive = "true".Equals(NON_INTERACTIVE, System.StringComparison.OrdinalIgnoreCase);
            string user;
            using (var ud = WindowsIdentity.GetCurrent())
            {
                // The system account cannot answer console prompts, so prompting is switched off
                // for it whatever the config says.
                if (ud.IsSystem)
                {
                    nonInteractive = true;
                }
                user = ud.Name;
            }
            var asm = Assembly.GetExecutingAssembly();
            var appname = asm.GetName().Name;

            bool writable = true;
            bool forceFix = Exists(args, "/forceFix");

            // The key is opened for writing, so this returns null both when the path does not
            // exist and when write access is refused. Either way the program exits with 1.
            regkey = Registry.LocalMachine.OpenSubKey(REGISTRY_PATH, writable);
            if (regkey==null) {
                // The logger is not set up yet, so this message goes only to the console.
                Console.WriteLine(Path.GetFileName(REGISTRY_PATH) + "がインストールされていません。");
                return 1;
            }

            Console.Title = "HASPドライバチェック中...";

            string CurrentVer = "",TargetVer="",InstDir="",DrvPkgVer = "";
            Version OSVersion = Environment.OSVersion.Version;
            // Any failure here leaves the later variables at whatever had already been assigned
            // and blocks the registry fix. Examples are a missing driver subkey, which makes
            // subKey null, or an InstallDirectory that cannot be used as a directory.
            try
            {
                CurrentVer = regkey.GetValue("CurrentVersion") as string;
                TargetVer = regkey.GetValue("TargetVersion") as string;
                InstDir = regkey.GetValue("InstallDirectory") as string;
                Directory.SetCurrentDirectory(InstDir);

                using (var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Aladdin Knowledge Systems\HASP\Driver\Installer"))
                {
                    DrvPkgVer = subKey.GetValue("DrvPkgVersion") as string;
                }

            }
            catch
            {
                writable = false;
            }

            logger = LogManager.GetLogger(appname);
            // The logger has to exist before this call and before the first Log call below.
            ChangeLoggerPath(asm.Location, InstDir);

            Log("InstallDirectory=" + InstDir);
            Log("CurrentVersion=" + CurrentVer);
            Log("TargetVersion=" + TargetVer);
            Log("DrvPkgVersion=" + DrvPkgVer);
            Log("OSVersion=" + OSVersion);

            bool touch = false;

            // Two separate checks decide what happens here. One decides whether any fix applies at
            // all. The other, the value match inside, decides which of the two registry values
            // change. A value that matches neither configured version is left alone.
            if (!IsSupportedOS(OSVersion) || IsIllegalRTM(DrvPkgVer) || forceFix)
            {
                if (CurrentVer == CURRENT_VERSION || CurrentVer == TARGET_VERSION)
                {
                    touch = true;
                    CurrentVer = FIXED_VERSION;
                }
                if (TargetVer == CURRENT_VERSION || TargetVer == TARGET_VERSION)
                {
                    touch = true;
                    TargetVer = FIXED_VERSION;
                }
                if (touch)
                {
                    Log("CurrentVersion(ToFix)="+CurrentVer);
                    Log("TargetVersion(ToFix)="+TargetVer);
                    if (writable)
                    {
                        // The pause is shown only to an interactive user who did not pass
                        // /forceFix. The message differs depending on whether the OS version
                        // itself passed.
                        if (!nonInteractive && !forceFix)
                        {
                            if (IsSupportedOS(OSVersion))
                            {
                                Console.WriteLine("HASPドライバの更新対応が必要です。");
                            }
                            else
                            {
                                Console.WriteLine("このOSではドライバレスHASP対応できません。");
                            }
                            Console.Write("続行するにはEnterキーを押してください");
                            Console.ReadLine();
                        }
                        regkey.SetValue("#CurrentVersion", regkey.GetValue("CurrentVersion") ?? "");
                        // SetValue rejects null, so a missing CurrentVersion or TargetVersion is
                        // stored as an empty string.
                        regkey.SetValue("#TargetVersion", regkey.GetValue("TargetVersion") ?? "");
                        // Records which OS version and driver package version triggered the
                        // change.
                        regkey.SetValue("ErrorMessage", OSVersion + "/" + DrvPkgVer);
                        regkey.SetValue("#FixPMCv2", DateTime.Now.ToString() + " by " + user + " " + appname);
                        regkey.SetValue("CurrentVersion", CurrentVer??"");
                        regkey.SetValue("TargetVersion", TargetVer??"");
                        Log("Fixed by " + user);
                        Log("CurrentVersion(Fixed)=" + CurrentVer);
                        Log("TargetVersion(Fixed)=" + TargetVer);
                    }
                    else
                    {
                        Log("(not writable)");
                    }
                }
            }

            // The no-action message is logged both when no trigger applied and when nothing
            // matched.
            if (!touch)
            {
                Log("** 対応の必要はありません **");
            }
            if (!nonInteractive && !forceFix)
            {
                Console.Write("Enterキーで終了します");
                Console.ReadLine();
            }
            regkey.Close();
            return 0;
        }
        /// <summary>
        /// Moves the log file from the executable's folder into dirPath. For example,
        /// "C:\app\logs\x.log", with the executable in "C:\app" and dirPath "D:\inst", becomes
        /// "D:\inst\logs\x.log". ActivateOptions reopens the appender so the new path takes effect.
        /// </summary>
        private static void ChangeLoggerPath(string location, string dirPath)
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)logger.Logger.Repository;
            var appender = hierarchy.Root.GetAppender("RollingFileAppender") as log4net.Appender.FileAppender;
            string filepath = appender.File;
            string apppath = Path.GetDirectoryName(location);
            filepath = Path.GetFullPath(filepath.Replace(apppath, dirPath));
            appender.File = filepath;
            appender.ActivateOptions();
        }
        /// <summary>
        /// Every message goes to both log4net and the console.
        /// </summary>
        private static void Log(string message)
        {
            logger.Info(message);
            Console.WriteLine(message);
        }
        private static void SelectConfig(string name=null)
        {
            if (string.IsNullOrEmpty(name))
            {
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return;
            }
            var location = Assembly.GetExecutingAssembly().Location;
            var dir = Path.GetDirectoryName(location);
            // A rooted name makes Path.Combine return that name unchanged. A relative name
            // resolves against the executable's folder.
            var path = Path.Combine(dir, name);
            var configfilemap = new ExeConfigurationFileMap { ExeConfigFilename = path };
            config = ConfigurationManager.OpenMappedExeConfiguration(configfilemap, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "/forcefix" does not count.
        /// </summary>
        private static bool Exists(Array a, object val)
        {
            return Array.IndexOf(a, val) >= 0;
        }

        /// <summary>
        /// Returns the argument that follows the option. For example, {"/configName","a.config"}
        /// gives "a.config". If the option is missing or is the last argument, the result is null.
        /// </summary>
        private static string GetOptionValue(string[] args, string name)
        {
            int ix=Array.IndexOf(args, name);
            if (0 <= ix && ix + 1 < args.Length)
            {
                return args[ix + 1];
            }
            return null;
        }
    }
}
