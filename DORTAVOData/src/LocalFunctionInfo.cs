/*
 * Serializable record of a function's code, name and description, kept as three independent
 * strings with no checks or derived values.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public class LocalFunctionInfo
    {
		private string _FunctionCode;
		private string _FunctionName;
        private string _FunctionDescription;
        
        /// <summary>
        /// The parameterless constructor leaves all three strings null. The three-argument overload
        /// assigns them in one step, and any of them can still be reset through the setters.
        /// </summary>
        public LocalFunctionInfo()
        {    }

		public LocalFunctionInfo(string FunctionCode, string FunctionName, string FunctionDescription)
        {
            _FunctionCode = FunctionCode;
			_FunctionName = FunctionName;
            _FunctionDescription = FunctionDescription;
        }

		public string FunctionCode
        {
            get{ return this._FunctionCode;}
            set{ this._FunctionCode = value;}
        }

		public string FunctionName
        {
            get{ return this._FunctionName;}
            set{ this._FunctionName = value;}
        }

        public string FunctionDescription
        {
            get{ return this._FunctionDescription;}
            set{ this._FunctionDescription = value;}
        }
	}
}
