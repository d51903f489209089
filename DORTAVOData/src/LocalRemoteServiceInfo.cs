/*
 * Describes one remote service endpoint: a target name, domain, port and protocol, the service's
 * own name and code, a flag marking it as the login service, and the connections it offers.
 * Instances live in LocalProductInfo.RemoteServiceInfoArray. Each one carries its own
 * LocalConnectionInfo array, which in turn holds encryption entries.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public class LocalRemoteServiceInfo
    {
        private string _ServiceTargetName;
        private string _Domain;
        /// <summary>
        /// Stored as a plain int with no range check. The parameterless constructor leaves it 0,
        /// and any value, including out-of-range ones, passes through unchanged.
        /// </summary>
        private int _Port;
        private string _Protocol;
        private string _ServiceName;
        private string _ServiceCode;
        /// <summary>
        /// This is only a flag on each entry. Nothing here stops several services in one array from
        /// having it set, or none at all.
        /// </summary>
        private bool _IsLoginService;
        private LocalConnectionInfo[] _ConnectionInfo;
        
        public LocalRemoteServiceInfo()
        {    }

        public LocalRemoteServiceInfo(string ServiceTargetName, string Domain, int Port, string Protocol, string ServiceName, string ServiceCode, bool IsLoginService, LocalConnectionInfo[] ConnectionInfo)
        {
            _ServiceTargetName = ServiceTargetName;
            _Domain = Domain;
            _Port = Port;
            _Protocol = Protocol;
            _ServiceName = ServiceName;
            _ServiceCode = ServiceCode;
            _IsLoginService = IsLoginService;
            _ConnectionInfo = ConnectionInfo;
        }

        public string ServiceTargetName
        {
            get{ return this._ServiceTargetName;}
            set{ this._ServiceTargetName = value;}
        }

        public string Domain
        {
            get{ return this._Domain;}
            set{ this._Domain = value;}
        }

        public int Port
        {
            get{ return this._Port;}
            set{ this._Port = value;}
        }

        public string Protocol
        {
            get{ return this._Protocol;}
            set{ this._Protocol = value;}
        }

        public string ServiceName
        {
            get{ return this._ServiceName;}
            set{ this._ServiceName = value;}
        }

        public string ServiceCode
        {
            get{ return this._ServiceCode;}
            set{ this._ServiceCode = value;}
        }

        public bool IsLoginService
        {
            get{ return this._IsLoginService;}
            set{ this._IsLoginService = value;}
        }

        public LocalConnectionInfo[] ConnectionInfo
        {
            get{ return this._ConnectionInfo;}
            set{ this._ConnectionInfo = value;}
        }
	}
}
