/*
 * Serializable holder that ties a login result and its access ticket to one company and one
 * product. Binary serialization of a token also walks into the Company and Product objects it
 * references, so those types must be serializable as well.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public class LocalAccessToken
    {
        private bool _LoginFlag;
        private string _AccessTicket;
        private LocalCompanyInfo _Company;
        private LocalProductInfo _Product;
        
        /// <summary>
        /// The parameterless constructor leaves LoginFlag false and all three references null, so
        /// callers must check Company and Product before reading through them.
        /// </summary>
        public LocalAccessToken()
        {    }

        public LocalAccessToken(bool LoginFlag, string AccessTicket, LocalCompanyInfo Company, LocalProductInfo Product)
        {
            _LoginFlag = LoginFlag;
            _AccessTicket = AccessTicket;
            _Company = Company;
            _Product = Product;
        }

        public bool LoginFlag
        {
            get{ return this._LoginFlag;}
            set{ this._LoginFlag = value;}
        }

        public string AccessTicket
        {
            get{ return this._AccessTicket;}
            set{ this._AccessTicket = value;}
        }

        public LocalCompanyInfo Company
        {
            get{ return this._Company;}
            set{ this._Company = value;}
        }

        public LocalProductInfo Product
        {
            get{ return this._Product;}
            set{ this._Product = value;}
        }
	}
}
