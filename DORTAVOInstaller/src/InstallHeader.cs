/*
 * Holds the header settings of an install package and passes them to and from XML through
 * XmlSerializer in Serialize and Deserialize. It also writes install state under HKLM\SOFTWARE
 * plus RegistryRoot. SetUpdateVersion records TargetVersion in one of three values, chosen by
 * UpdateType, and can set a patch stop flag. SetInstallSuccess and SetInstallErrorInfo write the
 * ErrorCode, ErrorMessage and PackageCode values. The two XmlIgnore properties exist only in
 * memory, so after Deserialize they hold their defaults (0 and null).
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using Microsoft.Win32;

namespace DORTAVO.Installer
{
    /// <summary>
    /// XmlSerializer needs the public parameterless constructor and the public read/write
    /// properties, and it ignores the Serializable attribute.
    /// </summary>
    [Serializable]
    public class InstallHeader
    {
        private string _PackageCode;
        [XmlElement("PackageCode")]
        public string PackageCode
        {
            get
            {
                return _PackageCode;
            }
            set { _PackageCode = value; }
        }

        private string _RegistryRoot;
        [XmlElement("RegistryRoot")]
        public string RegistryRoot
        {
            get
            {
                return _RegistryRoot;
            }
            set { _RegistryRoot = value; }
        }

        private string _RootFolderName;
        [XmlElement("RootFolderName")]
        public string RootFolderName
        {
            get
            {
                return _RootFolderName;
            }
            set { _RootFolderName = value; }
        }

        private string _SetupLogicFileName;
        [XmlElement("SetupLogicFileName")]
        public string SetupLogicFileName
        {
            get
            {
                return _SetupLogicFileName;
            }
            set { _SetupLogicFileName = value; }
        }

        private string _ProductCode;
        [XmlElement("ProductCode")]
        public string ProductCode
        {
            get
            {
                return _ProductCode;
            }
            set { _ProductCode = value; }
        }

        private string _ProductName;
        [XmlElement("ProductName")]
        public string ProductName
        {
            get
            {
                return _ProductName;
            }
            set { _ProductName = value; }
        }

        private int _TargetType;
        [XmlElement("TargetType")]
        public int TargetType
        {
            get
            {
                return _TargetType;
            }
            set { _TargetType = value; }
        }

        private string _ServiceCode;
        [XmlElement("ServiceCode")]
        public string ServiceCode
        {
            get
            {
                return _ServiceCode;
            }
            set { _ServiceCode = value; }
        }

        private string _ServiceName;
        [XmlElement("ServiceName")]
        public string ServiceName
        {
            get
            {
                return _ServiceName;
            }
            set { _ServiceName = value; }
        }

        /// <summary>
        /// A value of 0 writes CurrentVersion, 1 rewrites the group list in GU_CurrentVersion, and
        /// any other value writes CU_CurrentVersion; see SetUpdateVersion.
        /// </summary>
        private int _UpdateType;

        [XmlElement("UpdateType")]
        public int UpdateType
        {
            get
            {
                return _UpdateType;
            }
            set { _UpdateType = value; }
        }

        private string _GroupCode;
        [XmlElement("GroupCode")]
        public string GroupCode
        {
            get
            {
                return _GroupCode;
            }
            set { _GroupCode = value; }
        }

        private string _CompanyCode;
        [XmlElement("CompanyCode")]
        public string CompanyCode
        {
            get
            {
                return _CompanyCode;
            }
            set { _CompanyCode = value; }
        }

        private string _TargetVersion;
        [XmlElement("TargetVersion")]
        public string TargetVersion
        {
            get
            {
                return _TargetVersion;
            }
            set { _TargetVersion = value; }
        }

        /// <summary>
        /// Because the array uses XmlElement, each entry is a repeated RequiredVersion element with
        /// no wrapper element. The array is null when no such element exists.
        /// </summary>
        private string[] _RequiredVersion;
        [XmlElement("RequiredVersion")]
        public string[] RequiredVersion
        {
            get
            {
                return _RequiredVersion;
            }
            set { _RequiredVersion = value; }
        }

        private int _InstallerType;
        [XmlElement("InstallerType")]
        public int InstallerType
        {
            get
            {
                return _InstallerType;
            }
            set { _InstallerType = value; }
        }

        /// <summary>
        /// Read by SetUpdateVersion: 1 sets CommonPatchStopFlag to 1, 2 sets it to 0, and 0 or any
        /// other value leaves the flag as it is.
        /// </summary>
        private int _PatchStopSwitch;
        [XmlElement("PatchStopSwitch")]
        public int PatchStopSwitch
        {
            get
            {
                return _PatchStopSwitch;
            }
            set { _PatchStopSwitch = value; }
        }

        /// <summary>
        /// Becomes a nested element whose File and Registry children fill the arrays of
        /// InstallSource.
        /// </summary>
        private InstallSource _InstallSource;
        [XmlElement("InstallSource")]
        public InstallSource InstallSource
        {
            get
            {
                return _InstallSource;
            }
            set { _InstallSource = value; }
        }

        private int _DBPatchType;
        [XmlElement("DBPatchType")]
        public int DBPatchType
        {
            get
            {
                return _DBPatchType;
            }
            set { _DBPatchType = value; }
        }

        private int _UserManageType;
        /// <summary>
        /// XmlIgnore keeps this property out of the XML in both directions, so callers must set it
        /// in code.
        /// </summary>
        [XmlIgnore()]
        public int UserManageType
        {
            get
            {
                return _UserManageType;
            }
            set { _UserManageType = value; }
        }

        private string _DBAdditionalRegistryPath;
        [XmlIgnore()]
        public string DBAdditionalRegistryPath
        {
            get
            {
                return _DBAdditionalRegistryPath;
            }
            set { _DBAdditionalRegistryPath = value; }
        }

        public InstallHeader() {
            // Each new instance gets a fresh GUID. During Deserialize, XmlSerializer runs this
            // constructor first and then replaces the GUID with the PackageCode element when the
            // XML contains one.
            this._PackageCode = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// パッチデータのヘッダ情報を特定パス配下に基本ファイル名にてXML形式で保存する
        /// </summary>
        public void Serialize(string FolderPath, string FileName)
        {
            TextWriter writer = null;
            try
            {
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }
                // The path is built by joining the folder and file name with a backslash. Passing
                // false to StreamWriter replaces any existing file rather than appending to it.
                writer = new StreamWriter(FolderPath + @"\" + FileName, false);
                XmlSerializer serializer = new XmlSerializer(typeof(InstallHeader));
                serializer.Serialize(writer, this);
            }
            finally{
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        public static InstallHeader Deserialize(String path)
        {
            // FileMode.Open throws when the file does not exist, and Deserialize throws
            // InvalidOperationException when the XML does not match this type.
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(InstallHeader));
                InstallHeader install = (InstallHeader)serializer.Deserialize(fileStream);
                fileStream.Close();
                return install;
            }
        }

       /// <summary>
        /// 制御文字列更新処理
        /// </summary>
        public void SetUpdateVersion()
        {
            RegistryKey targetKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\" + this.RegistryRoot, true);
            if (this._UpdateType == 0)
            {
                targetKey.SetValue("CurrentVersion", this._TargetVersion);
            }
            else if (this._UpdateType == 1)
            {
                // The value is a comma-separated list of group=version pairs. Example: with stored
                // value "A=1.0, B=2.0", GroupCode "B" and TargetVersion "3.0", the second entry
                // trims to "B", matches, and is rewritten with its untrimmed key, giving "A=1.0,
                // B=3.0". If the value is absent, the result is just "B=3.0".
                String newGUCurrentVersion = "";
                Boolean isFound = false;

                Object oGU_CurrentVersion = targetKey.GetValue("GU_CurrentVersion");
                if (oGU_CurrentVersion != null)
                {
                    String[] groups = oGU_CurrentVersion.ToString().Split(',');

                    foreach (String group in groups)
                    {
                        String[] GroupAndVersion = group.Split('=');
                        // Entries that do not split into exactly two parts are left out of the
                        // rewritten value, for example an empty entry from ",," or "A=1=2".
                        if (GroupAndVersion.Length == 2)
                        {
                            if (GroupAndVersion[0].Trim() == this._GroupCode)
                            {
                                newGUCurrentVersion += GroupAndVersion[0] + "=" + this._TargetVersion + ",";
                                isFound = true;
                            }
                            else
                            {
                                newGUCurrentVersion += group + ",";
                            }
                        }
                    }
                }
                // When no entry matches, the new pair is appended without a trailing comma. That
                // is why the trim below only takes effect when a match or a kept entry was written
                // last.
                if (!isFound)
                {
                    newGUCurrentVersion += this._GroupCode + "=" + this._TargetVersion;
                }
                if (newGUCurrentVersion.EndsWith(","))
                {
                    newGUCurrentVersion = newGUCurrentVersion.TrimEnd(',');
                }
                targetKey.SetValue("GU_CurrentVersion", newGUCurrentVersion);
            }
            else
            {
                targetKey.SetValue("CU_CurrentVersion", this._TargetVersion);
            }

            if (this._PatchStopSwitch != 0)
            {
                // パッチ停止中
                if (this._PatchStopSwitch == 1)
                {
                    // 上書き
                    targetKey.SetValue("CommonPatchStopFlag", 1);
                }
                else if (this._PatchStopSwitch == 2)
                {
                    // クリア
                    targetKey.SetValue("CommonPatchStopFlag", 0);
                }
            }
            targetKey.Close();
        }

        public void SetInstallSuccess()
        {
            RegistryKey targetKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\" + this.RegistryRoot, true);
            // SetValue with an int stores a DWORD. On success, ErrorMessage and PackageCode are
            // reset to empty strings, while SetInstallErrorInfo writes this package's code, so a
            // non-empty PackageCode names the package that failed.
            targetKey.SetValue("ErrorCode", InstallErrorCode.INSTALL_SUCCESS);
            targetKey.SetValue("ErrorMessage", "");
            targetKey.SetValue("PackageCode", "");
            targetKey.Close();
        }

        /// <summary>
        /// エラー情報をレジストリに書き込む
        /// </summary>
        public void SetInstallErrorInfo(int ErrorCode, string ErrorMessage)
        {
            RegistryKey targetKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\" + this.RegistryRoot, true);
            // If the key is missing, nothing is written and the method returns without raising an
            // error.
            if(null == targetKey)
                return;
            targetKey.SetValue("ErrorCode", ErrorCode);
            targetKey.SetValue("ErrorMessage", ErrorMessage);
            targetKey.SetValue("PackageCode", this.PackageCode);
            targetKey.Close();
        }

    }
}
