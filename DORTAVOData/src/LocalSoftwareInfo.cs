/*
 * Describes one software entry of a product: its code, name, description and type, the ProductCode
 * it belongs to, a purchase status, a count of remaining days and a USB access flag. Entries are
 * held in LocalProductInfo.SoftwareInfoArray. ProductCode is a separate string, and nothing here
 * keeps it equal to the owning product's ProductCode.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public class LocalSoftwareInfo
    {
		private string _SoftwareCode;
		private string _SoftwareName;
		private string _SoftwareDescription;
		private int _SoftwareType;
        private string _ProductCode;
		/// <summary>
		/// Held as an int, so the compiler does not limit it to the PurchaseStatus enum members. A
		/// cast such as (PurchaseStatus)1 yields Contract, while 0, the default after the
		/// parameterless constructor, matches no member.
		/// </summary>
		private int _PurchaseStatus;
        /// <summary>
        /// A plain int with no lower bound; nothing here derives it or stops it from going
        /// negative.
        /// </summary>
        private int _RemainingDays;
        private bool _IsUSBAccessPermitted;
        
        public LocalSoftwareInfo()
        {    }

		public LocalSoftwareInfo(string SoftwareCode, string SoftwareName, string SoftwareDescription, int SoftwareType, string ProductCode, int PurchaseStatus, int RemainingDays, bool IsUSBAccessPermitted)
        {
            _SoftwareCode = SoftwareCode;
			_SoftwareName = SoftwareName;
			_SoftwareDescription = SoftwareDescription;
			_SoftwareType = SoftwareType;
			_ProductCode = ProductCode;
			_PurchaseStatus = PurchaseStatus;
            _RemainingDays = RemainingDays;
            _IsUSBAccessPermitted = IsUSBAccessPermitted;
        }

		public string SoftwareCode
        {
            get{ return this._SoftwareCode;}
            set{ this._SoftwareCode = value;}
        }

		public string SoftwareName
        {
            get{ return this._SoftwareName;}
            set{ this._SoftwareName = value;}
        }

		public string SoftwareDescription
        {
            get{ return this._SoftwareDescription;}
            set{ this._SoftwareDescription = value;}
        }

		public int SoftwareType
        {
            get{ return this._SoftwareType;}
            set{ this._SoftwareType = value;}
        }

        public string ProductCode
        {
            get{ return this._ProductCode;}
            set{ this._ProductCode = value;}
        }

		public int PurchaseStatus
        {
            get{ return this._PurchaseStatus;}
            set{ this._PurchaseStatus = value;}
        }

        public int RemainingDays
        {
            get{ return this._RemainingDays;}
            set{ this._RemainingDays = value;}
        }

        public bool IsUSBAccessPermitted
        {
            get{ return this._IsUSBAccessPermitted;}
            set{ this._IsUSBAccessPermitted = value;}
        }
	}
}
