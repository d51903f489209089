/*
 * Reads and writes values under HKEY_LOCAL_MACHINE for the setup service: the install folder, a
 * program path built from two values, update versions, error details and arbitrary values. The
 * writers that take a root name open that key under SOFTWARE for writing and throw
 * ArgumentException when it is missing, which SetupLogicCore maps to NotExist. SetRegistryKeyValue
 * instead creates the key. Each opened key is closed before returning.
 */
using System;
using Microsoft.Win32;

namespace DORTAVO.Installer.Core.Support.Win32
{
    /// <summary>
    /// レジストリ同期管理クラス
    /// </summary>
    class RegistryManager
    {
        /// <summary>
        /// レジストリから取得した文字列をセットする
        /// </summary>
        /// <param name="RegistryKeyPath">セットするレジストリのディレクトリ</param>
        /// <returns>取得結果</returns>
        public String GetProductRootPath(String RegistryKeyPath)
        {
            RegistryKey rKey = null;
            try
            {
                using (rKey = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
                {
                    // A missing key leaves rKey null, so GetValue throws for the caller to handle;
                    // a missing value returns null, and the cast passes null through.
                    return (String)rKey.GetValue(@"InstallDirectory");
                }
            }
            finally
            {
                //ハンドルを解放する。
                if (rKey != null)
                {
                    rKey.Close();
                }
            }
        }

        /// <summary>
        /// PMCProcess.exe へのフルパスを返す
        /// </summary>
        /// <param name="RegistryKeyPath">レジストリキーのパス</param>
        /// <returns></returns>
        public String GetPMCProcessPath(String RegistryKeyPath)
        {
            RegistryKey rKey = null;
            try
            {
                // Opened read-only; a missing key gives null, the next GetValue throws, and the
                // catch turns that into String.Empty.
                rKey = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);

                Object installDirValue = rKey.GetValue(@"InstallDirectory");
                Object startAppNameValue = rKey.GetValue(@"StartAppName");

                // Both values must exist; if either is missing the result is an empty string.
                if (installDirValue != null && startAppNameValue != null)
                {
                    String path = installDirValue.ToString();
                    // A separator is added only when the folder lacks a trailing one, so C:\App
                    // with Run.exe and C:\App\ with Run.exe both give C:\App\Run.exe.
                    if (!installDirValue.ToString().EndsWith(@"\"))
                    {
                        path = path + @"\" + startAppNameValue.ToString();
                    }
                    else 
                    {
                        path = path + startAppNameValue.ToString();
                    }
                    
                    return path;
                }
                else
                {
                    return String.Empty;
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
            finally
            {
                //ハンドルを解放する。
                if (rKey != null)
                {
                    rKey.Close();
                }
            }

        }

        /// <summary>
        /// レジストリにアップデート情報を書き込む
        /// </summary>
        /// <param name="RegistryKeyPath">アップデートバージョン情報がはいっているレジストレキー</param>
        /// <param name="TargetVersion">Exe ID</param>
        /// <param name="UpdateType">アップデートの種類をExeインストーラアップデートの場合はNoneを指定
        /// クライアントアップデートの場合はClientを指定。</param>
        /// <param name="GroupCode">GroupCodeを入力（必要な場合のみ）</param>
        /// <param name="PatchStopSwitch">ClientPatchを停止するかいなか</param>
        /// <param name="Overwrite">参照しない（キーは書き込み用に開き、値は常に上書きする）</param>
        /// <returns></returns>
        public void SetRegistryUpdateVersion(
			String RegistryRootName,
			String TargetVersion,
			Int32 UpdateType,
			String GroupCode,
			Int32 PatchStopSwitch,
			Boolean Overwrite)
		{
			// Opened writable; OpenSubKey returns null for a missing key, which becomes an
			// ArgumentException carrying the root name.
			using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\" + RegistryRootName, true) ?? throw new ArgumentException(RegistryRootName))
			{
				if (UpdateType == 0) //ExeID
				{
					rKey.SetValue(@"CurrentVersion", TargetVersion);
				}
				else if (UpdateType == 1) //Client
				{
					String GU_CurrentVersion = "";
					bool IsFindGroupCode = false;

					// GU_CurrentVersion holds comma-separated code=version pairs; the loop
					// rebuilds the list, replacing the version of each pair whose trimmed code
					// equals GroupCode.
					Object o = rKey.GetValue(@"GU_CurrentVersion");
					if (o != null)
					{
						String[] MemberArray = o.ToString().Split(new char[] { ',' });
						foreach (String s in MemberArray)
						{
							String[] Member = s.Split(new Char[] { '=' });
							// Entries without exactly one '=' are dropped from the rebuilt list.
							if (Member.Length == 2)
							{
								if (Member[0].Trim() == GroupCode) //GroupClientが登録されていたら。
								{
									// The matched entry keeps its code text as stored, untrimmed,
									// with the new version.
									GU_CurrentVersion += (Member[0] + "=" + TargetVersion + ",");
									IsFindGroupCode = true;
								}
								else
								{
									GU_CurrentVersion += (s + ",");
								}
							}
						}
					}

					//GroupClientが登録されていなければ、追加する
					if (IsFindGroupCode == false)
					{
						// A new group is appended last without a trailing comma: A=1,B=2 with
						// GroupCode B and version 3 gives A=1,B=3, and with GroupCode C gives
						// A=1,B=2,C=3.
						GU_CurrentVersion += (GroupCode + "=" + TargetVersion);
					}

					//Commaで終了していたら、Comma ([ , ]の文字)を取り除く
					if (GU_CurrentVersion.EndsWith(","))
					{
						// Removes the comma left after the last kept entry when no new group was
						// appended.
						GU_CurrentVersion = GU_CurrentVersion.TrimEnd(new Char[] { ',' });
					}

					rKey.SetValue(@"GU_CurrentVersion", GU_CurrentVersion);
				}
				else
				{
					rKey.SetValue(@"CU_CurrentVersion", TargetVersion);
				}

				//Clientアップデート停止
				if (PatchStopSwitch != 0)
				{
					// A PatchStopSwitch of 1 writes 1, and 2 writes 0; 0 or any other value leaves
					// CommonPatchStopFlag unchanged.
					if (PatchStopSwitch == 1)
					{
						rKey.SetValue(@"CommonPatchStopFlag", 1);
					}
					else if (PatchStopSwitch == 2)
					{
						rKey.SetValue(@"CommonPatchStopFlag", 0);
					}
				}

				//ハンドルを解放する。
				rKey.Close();
			}
		}

        /// <summary>
        /// テンポラリージェネレイト処理
        /// </summary>
        /// <param name="RegistryRootName">レジストリのルート名</param>
        /// <param name="ErrorCode">エラーコード</param>
        /// <param name="ErrorMessage">エラーメッセージ</param>
        /// <param name="PackageCode">パッケージコード（ないときは、Non-Protect を指定） [PMC対応用]</param>
        /// <param name="Overwrite">参照しない（キーは書き込み用に開き、値は常に上書きする）</param>
        /// <returns></returns>
        public void SetRegistryInstallerLog(
			String RegistryRootName,
			int ErrorCode,
			String ErrorMessage,
			String PackageCode,
			Boolean Overwrite)
		{
			using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\" + RegistryRootName, true) ?? throw new ArgumentException(RegistryRootName))
			{
				// An int argument to SetValue is stored as a DWORD, while the two strings are
				// stored as string values.
				rKey.SetValue(@"ErrorCode", ErrorCode);
				rKey.SetValue(@"ErrorMessage", ErrorMessage);
				rKey.SetValue(@"PackageCode", PackageCode);
				rKey.Close();
			}
		}

        /// <summary>
        /// レジストリの値を設定する
        /// </summary>
        /// <param name="RegistryKeyPath">対象となるレジストリのパス</param>
		/// <param name="KeyName">レジストリのキーの名前</param>
        /// <param name="KeyValue">レジストリに設定する値</param>
        /// <param name="IsDWORD">レジストリに DWORD 値で登録するか</param>
        /// <param name="Overwrite">レジストリの値が存在する場合、上書きをするか</param>
        /// <returns></returns>
        public void SetRegistryKeyValue(
            String RegistryKeyPath,
            String KeyName,
            String KeyValue,
            Boolean IsDWORD,
            Boolean Overwrite)
        {

			// CreateSubKey opens the key for writing and creates it and any missing parents, so a
			// missing key is created rather than reported.
			RegistryKey rKey = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);

			try
			{
				// With Overwrite false, an existing value of any type is left as it is; otherwise
				// the value is replaced.
				if (!Overwrite)
				{
					//すでに値が存在していたら何もしない
					if (rKey.GetValue(KeyName) == null)
					{
						if (IsDWORD)
						{
							// KeyValue is parsed as a 64-bit number and the two parts from
							// GetMaximumDWORD are added back together; for 100 the parts are 100
							// and 0, so 100 is written, while non-numeric text throws
							// FormatException.
							int[] maxDWORD = GetMaximumDWORD(Convert.ToInt64(KeyValue));
							rKey.SetValue(KeyName, maxDWORD[0] + maxDWORD[1]);
						}
						else
						{
							rKey.SetValue(KeyName, KeyValue);
						}
					}
				}
				else
				{
					if (IsDWORD)
					{
						int[] maxDWORD = GetMaximumDWORD(Convert.ToInt64(KeyValue));
						rKey.SetValue(KeyName, maxDWORD[0] + maxDWORD[1]);
					}
					else
					{
						rKey.SetValue(KeyName, KeyValue);
					}
				}
			}
			finally
			{
				rKey.Close();
			}
		}

        /// <summary>
        /// レジストリ(DWORD型)に登録する値を取得する
        /// </summary>
        /// <param name="data">登録するデータ</param>
        /// <returns></returns>
        private int[] GetMaximumDWORD(Int64 data)
        {
            // Above Int32.MaxValue the value is split into Int32.MaxValue and the remainder, so
            // 2147483650 gives 2147483647 and 3; otherwise the parts are the value and 0. A
            // remainder too large for an int throws, and both parts become Int32.MaxValue.
            int[] dwData = new int[2];
            try
            {
                if (data > Int32.MaxValue)
                {
                    dwData[0] = Int32.MaxValue;
                    dwData[1] = Convert.ToInt32(data - Int32.MaxValue);
                }
                else
                {
                    dwData[0] = (int)data;
                    dwData[1] = 0;
                }
            }
            catch (Exception)
            {
                dwData[0] = Int32.MaxValue;
                dwData[1] = Int32.MaxValue;
            }

            return dwData;
        }
    }
}
