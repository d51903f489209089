/*
 * One encryption entry tied to a table, made of the table name, a key name and a KeyPWD value.
 * Entries are grouped into arrays on LocalConnectionInfo, and each field is stored as given,
 * without validation.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public class LocalDBEncryptionInfo
    {
		private string _TableName;
		private string _KeyName;
		private string _KeyPWD;
        
        public LocalDBEncryptionInfo()
        {    }

		public LocalDBEncryptionInfo(string TableName, string KeyName, string KeyPWD)
        {
            _TableName = TableName;
			_KeyName = KeyName;
			_KeyPWD = KeyPWD;
        }

		public string TableName
        {
            get{ return this._TableName;}
            set{ this._TableName = value;}
        }

		public string KeyName
        {
            get{ return this._KeyName;}
            set{ this._KeyName = value;}
        }

		public string KeyPWD
        {
            get{ return this._KeyPWD;}
            set{ this._KeyPWD = value;}
        }
	}
}
