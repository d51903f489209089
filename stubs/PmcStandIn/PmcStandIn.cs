// Stand-in for the PMC service, the separate sign-in program that hands products their login
// data. It is not part of this project and cannot be had here; this small program plays only the
// part that 008's Setup.exe uses: GetLoginInfo2, answered from token files. Every other member
// of IRemoteService throws NotImplementedException.
//
// Usage: mono PmcStandIn.exe <port> <token folder>
// It publishes "PMCRemoteService" on 127.0.0.1:<port>, writes <port> to the PMC port file
// (<CommonApplicationData>\SampleVendor\RemotePort.bl) and runs until it is stopped. The token
// of a product is <token folder>/<ProductCode>.xml, a LocalAccessToken written with
// XmlSerializer, its connection texts and key names encrypted as the real service hands them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Xml.Serialization;
using DORTAVO.Data;
using DORTAVO.Remoting;

namespace PmcStandIn
{
    public class PmcService : MarshalByRefObject, IRemoteService
    {
        internal static string TokenFolder;

        public int GetLoginInfo2(string ProductCode, string[] Key, out Hashtable Data)
        {
            Data = new Hashtable();
            string path = Path.Combine(TokenFolder, ProductCode + ".xml");
            if (File.Exists(path))
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    LocalAccessToken token = (LocalAccessToken)new XmlSerializer(typeof(LocalAccessToken)).Deserialize(stream);
                    foreach (string key in Key)
                    {
                        Data[key] = token;
                    }
                }
            }
            return 0;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            TokenFolder = args[1];
            Hashtable properties = new Hashtable { { "port", port }, { "bindTo", "127.0.0.1" } };
            ChannelServices.RegisterChannel(new TcpServerChannel(properties, new BinaryServerFormatterSinkProvider()), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(PmcService), ServiceName.Name, WellKnownObjectMode.Singleton);

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SampleVendor");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "RemotePort.bl"), port + Environment.NewLine);
            Console.WriteLine("PMC stand-in on 127.0.0.1:{0}, tokens from {1}", port, TokenFolder);
            Thread.Sleep(Timeout.Infinite);
        }

        public AuthenticateStatus CompanyLogin(CompanyUSBInfo companyUSBInfo, out List<ClientProductInfo> clientProductInfo) => throw new NotImplementedException();
        public int CompanyLogout() => throw new NotImplementedException();
        public int PostMessage(string message) => throw new NotImplementedException();
        public List<string> RequestMessage() => throw new NotImplementedException();
        public int Exit() => throw new NotImplementedException();
        public int Exit(string message, string title) => throw new NotImplementedException();
        public void ShowWindow() => throw new NotImplementedException();
        public int PMCStarted(int processID, CompanyUSBInfo companyUSBInfo) => throw new NotImplementedException();
        public int PMCWindowHandleCreated(IntPtr mainWindowHandle) => throw new NotImplementedException();
        public int GetPMCProcessInfo(out int ProcessID, out int WindowHandle) => throw new NotImplementedException();
        public int CollectLog() => throw new NotImplementedException();
        public BAUState GetBAUState() => throw new NotImplementedException();
        public int StartProductUpdate(bool IsPMC) => throw new NotImplementedException();
        public ProductUpdateStatus GetProductUpdateStatus() => throw new NotImplementedException();
        public InstallerInfo GetInstallerInfo() => throw new NotImplementedException();
        public int SuspendProductUpdate() => throw new NotImplementedException();
        public int ResumeProductUpdate() => throw new NotImplementedException();
        public int CancelProductUpdate() => throw new NotImplementedException();
        public string[] GetProductCodeList() => throw new NotImplementedException();
        public int GetLoginInfo(string ProductCode, int ProcessID, string[] Key, out string[] ParamData, out Hashtable Data) => throw new NotImplementedException();
        public int GetMutexKey(string AccessTicket, string[] Key, out Hashtable MutexKey) => throw new NotImplementedException();
        public int SetMutex(string AccessTicket, string[] Key) => throw new NotImplementedException();
        public int ReleaseMutex(string AccessTicket, string[] Key) => throw new NotImplementedException();
        public int GetData(string AccessTicket, string[] Key, out Hashtable Data) => throw new NotImplementedException();
        public int SetData(string AccessTicket, string[] Key, object[] Data) => throw new NotImplementedException();
        public int ReleaseData(string AccessTicket, string[] Key) => throw new NotImplementedException();
        public Dictionary<string, object> GetRegistryInfo(RegistryTargetProductInfo targetProductInfo) => throw new NotImplementedException();
        public int SetRegistryInfo(RegistryTargetProductInfo targetProductInfo, string registryKey, int registryValue) => throw new NotImplementedException();
        public int SetRegistryInfo(RegistryTargetProductInfo targetProductInfo, string registryKey, string registryValue) => throw new NotImplementedException();
        public int ProductStarted(string productCode, int processID) => throw new NotImplementedException();
        public int WriteLog(LogType logType, string message, string moduleName) => throw new NotImplementedException();
        public int WriteLog(Exception exception, LogType logType, string message, string moduleName) => throw new NotImplementedException();
        public int AsyncCompanyLogin(CompanyUSBInfo companyUSBInfo) => throw new NotImplementedException();
        public int AsyncCompanyLogout() => throw new NotImplementedException();
    }
}
