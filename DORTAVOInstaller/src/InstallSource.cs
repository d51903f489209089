/*
 * Maps the InstallSource part of the header XML. Repeated File and Registry child elements
 * deserialize into arrays of FileSource and RegistrySource, and each entry takes its settings from
 * XML attributes. AttributeString supplies one-letter string constants.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace DORTAVO.Installer
{
    [Serializable]
    public class InstallSource
    {
        private FileSource[] _FileSource;
        /// <summary>
        /// Because the array uses XmlElement, the File elements sit directly under InstallSource
        /// with no wrapper element. The array stays null when no File element is present.
        /// </summary>
        [XmlElement("File")]
        public FileSource[] FileSource
        {
            get
            {
                return _FileSource;
            }
            set { _FileSource = value; }
        }

        private RegistrySource[] _RegistrySource;
        [XmlElement("Registry")]
        public RegistrySource[] RegistrySource
        {
            get
            {
                return _RegistrySource;
            }
            set { _RegistrySource = value; }
        }

    }

    [Serializable]
    public class FileSource
    {
        private string _TargetFilePath;
        /// <summary>
        /// The XML attribute is named Source, although the property is named TargetFilePath.
        /// </summary>
        [XmlAttribute("Source")]
        public string TargetFilePath
        {
            get { return _TargetFilePath; }
            set { _TargetFilePath = value; }
        }

        private string _FileAction;
        [XmlAttribute("FileAction")]
        public string FileAction
        {
            get { return _FileAction; }
            set { _FileAction = value; }
        }
    }

    /// <summary>
    /// These are const fields, so their values are compiled into every caller that uses them.
    /// </summary>
    public class AttributeString
    {
        public const string FILE_ATTRIBUTE_EXECUTE = "E";
        public const string FILE_ATTRIBUTE_ASSOCIATE = "A";
        public const string FILE_ATTRIBUTE_UPDATE = "U";
        public const string FILE_ATTRIBUTE_SERVICE = "S";
        public const string FILE_ATTRIBUTE_DATABASE = "D";
    }

    [Serializable]
    public class RegistrySource
    {
        private string _TargetKey;
        /// <summary>
        /// レジストリキーを取得または設定します
        /// </summary>
        [XmlAttribute("Key")]
        public string TargetKey
        {
            get { return _TargetKey; }
            set { _TargetKey = value; }
        }

        private string _Name;
        /// <summary>
        /// レジストリ値名を取得または設定します
        /// </summary>
        [XmlAttribute("Name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// XmlSerializer writes the enum member name, for example Type="DWORD", and fails to
        /// deserialize a name that is not a member of RVType.
        /// </summary>
        private RVType _RVType;
        /// <summary>
        /// レジストリ値の型を取得または設定します
        /// </summary>
        [XmlAttribute("Type")]
        public RVType RVType
        {
            get { return _RVType; }
            set { _RVType = value; }
        }

        /// <summary>
        /// Data is kept as text, and RegistryHelper.GetValueTypeObject converts it according to
        /// RVType.
        /// </summary>
        private string _Data;
        /// <summary>
        /// レジストリ値のデータを取得または設定します
        /// </summary>
        [XmlAttribute("Data")]
        public string Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        /// <summary>
        /// The attribute takes the XML boolean forms "true", "false", "1" or "0", and the property
        /// stays false when the attribute is absent.
        /// </summary>
        private bool _OverWrite;
        /// <summary>
        /// レジストリ値の上書きを許可するかどうかを取得または設定します
        /// </summary>
        [XmlAttribute("OverWrite")]
        public bool OverWrite
        {
            get { return _OverWrite; }
            set { _OverWrite = value; }
        }
    }
}
