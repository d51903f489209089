/*
 * Describes one named connection: a connection text, an optional admin connection text, type and
 * index strings, and the per-table encryption entries that go with it. The two constructors differ
 * only in whether the admin text is supplied. Every value is a plain settable property with no
 * checks, so empty or null strings are stored exactly as given.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public class LocalConnectionInfo
    {
		private string _ConnectionName;
		private string _ConnectionText;
		private string _AdminConnectionText;
		private string _TypeCode;
		private string _IndexName;
		private string _IndexCode;
        /// <summary>
        /// The array reference is stored as passed, not copied, so the caller's later changes to
        /// its elements show through here; it may also be null.
        /// </summary>
        private LocalDBEncryptionInfo[] _DBEncryptionInfo;
        
        public LocalConnectionInfo()
        {    }

		/// <summary>
		/// This overload never sets _AdminConnectionText, so AdminConnectionText stays null for
		/// objects built this way.
		/// </summary>
		public LocalConnectionInfo(string ConnectionName, string ConnectionText, string TypeCode, string IndexName, string IndexCode, LocalDBEncryptionInfo[] DBEncryptionInfo)
        {
            _ConnectionName = ConnectionName;
			_ConnectionText = ConnectionText;
			_TypeCode = TypeCode;
			_IndexName = IndexName;
			_IndexCode = IndexCode;
            _DBEncryptionInfo = DBEncryptionInfo;
        }

		public LocalConnectionInfo(string ConnectionName, string ConnectionText, string AdminConnectionText, string TypeCode, string IndexName, string IndexCode, LocalDBEncryptionInfo[] DBEncryptionInfo)
        {
            _ConnectionName = ConnectionName;
			_ConnectionText = ConnectionText;
			_AdminConnectionText = AdminConnectionText;
			_TypeCode = TypeCode;
			_IndexName = IndexName;
			_IndexCode = IndexCode;
            _DBEncryptionInfo = DBEncryptionInfo;
        }

		public string ConnectionName
        {
            get{ return this._ConnectionName;}
            set{ this._ConnectionName = value;}
        }

		public string ConnectionText
        {
            get{ return this._ConnectionText;}
            set{ this._ConnectionText = value;}
        }

		/// <summary>
		/// Null unless the seven-argument constructor or this setter supplied a value.
		/// </summary>
		public string AdminConnectionText
        {
            get{ return this._AdminConnectionText;}
            set{ this._AdminConnectionText = value;}
        }

		public string TypeCode
        {
            get{ return this._TypeCode;}
            set{ this._TypeCode = value;}
        }

		public string IndexName
        {
            get{ return this._IndexName;}
            set{ this._IndexName = value;}
        }

		public string IndexCode
        {
            get{ return this._IndexCode;}
            set{ this._IndexCode = value;}
        }
        
        public LocalDBEncryptionInfo[] DBEncryptionInfo
        {
            get{ return this._DBEncryptionInfo;}
            set{ this._DBEncryptionInfo = value;}
        }
	}
}
