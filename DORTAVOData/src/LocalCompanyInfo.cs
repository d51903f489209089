using System;
namespace DORTAVO.Data
{

    /// <summary>
    /// The company an access token belongs to; its code and name are part of the password that
    /// decrypts the token's connection texts.
    /// </summary>
    [Serializable()]
    public class LocalCompanyInfo
    {
		private string _CompanyCode;
		private string _CompanyName;
        
        public LocalCompanyInfo()
        {    }

		public string CompanyCode
        {
            get{ return this._CompanyCode;}
            set{ this._CompanyCode = value;}
        }

		public string CompanyName
        {
            get{ return this._CompanyName;}
            set{ this._CompanyName = value;}
        }
	}
}
