/*
 * Builds the full path of an installed program from two values under a local-machine registry key:
 * the install directory and the start program's name. It returns an empty string when either value
 * is absent or any step throws.
 */
using System;
using Microsoft.Win32;

namespace DORTAVO.Data
{
    #region RegistryInfo class
    /// <summary>
    /// レジストリからアプリケーション情報を取得する
    /// </summary>
    public class RegistryInfo
    {
        #region コンストラクタ（共通）
        public RegistryInfo()
        {
        }
        #endregion

        #region インストール先アプリケーションのパスの取得
        public static string GetPMCProcessPath(string subKey)
        {
            RegistryKey regkey = null;
            try
            {
                // The key is opened for writing. If the key does not exist, OpenSubKey gives null,
                // so the next call throws and the catch returns an empty string.
                regkey = Registry.LocalMachine.OpenSubKey(subKey,true);
                object o = regkey.GetValue("InstallDirectory");
                object o2 = regkey.GetValue("StartAppName");

                if(o!=null&&o2!=null)
                {
                    string value = o.ToString();
                    // A separator is added only when the directory lacks one. For example, C:\App
                    // and run.exe, and also C:\App\ and run.exe, both give C:\App\run.exe.
                    if (!o.ToString().EndsWith("\\"))
                    {
                        value = value + "\\" + o2.ToString();
                    }
                    else
                    {
                        value = value + o2.ToString();
                    }

                    return value;
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (regkey != null)
                {
                    regkey.Close();
                }
            }
        }
        #endregion
    }
    #endregion
}
