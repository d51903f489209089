/*
 * Describes a product by its code, name and description, and gathers three arrays under it: the
 * remote services it can reach, its roles and its software entries. A LocalAccessToken points to
 * one of these, and each remote service nests its own connection list. This type therefore sits in
 * the middle of the token's object graph.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public class LocalProductInfo
    {
        private string _ProductCode;
		private string _ProductName;
		private string _ProductDescription;
        /// <summary>
        /// All three arrays are kept as the caller's references, not copies. After the
        /// parameterless constructor they are null rather than empty, so loops over them need a
        /// null check.
        /// </summary>
        private LocalRemoteServiceInfo[] _RemoteServiceInfoArray;
        private LocalRoleInfo[] _RoleInfoArray;
        private LocalSoftwareInfo[] _SoftwareInfoArray;
        
        public LocalProductInfo()
        {    }

		public LocalProductInfo(string ProductCode, string ProductName, string ProductDescription, LocalRemoteServiceInfo[] RemoteServiceInfoArray, LocalRoleInfo[] RoleInfoArray, LocalSoftwareInfo[] SoftwareInfoArray)
        {
            _ProductCode = ProductCode;
			_ProductName = ProductName;
			_ProductDescription = ProductDescription;
            _RemoteServiceInfoArray = RemoteServiceInfoArray;
            _RoleInfoArray = RoleInfoArray;
            _SoftwareInfoArray = SoftwareInfoArray;
        }

        public string ProductCode
        {
            get{ return this._ProductCode;}
            set{ this._ProductCode = value;}
        }

		public string ProductName
        {
            get{ return this._ProductName;}
            set{ this._ProductName = value;}
        }

		public string ProductDescription
        {
            get{ return this._ProductDescription;}
            set{ this._ProductDescription = value;}
        }
        
        public LocalRemoteServiceInfo[] RemoteServiceInfoArray
        {
            get{ return this._RemoteServiceInfoArray;}
            set{ this._RemoteServiceInfoArray = value;}
        }

        public LocalRoleInfo[] RoleInfoArray
        {
            get{ return this._RoleInfoArray;}
            set{ this._RoleInfoArray = value;}
        }

        public LocalSoftwareInfo[] SoftwareInfoArray
        {
            get{ return this._SoftwareInfoArray;}
            set{ this._SoftwareInfoArray = value;}
        }
	}
}
