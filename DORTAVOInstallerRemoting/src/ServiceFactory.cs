/*
 * Hands out one shared factory that supplies a client proxy to a setup service on the local
 * machine. GetInstance creates the factory lazily under a lock. GetRemoteService reads the port
 * from a file on every call, but builds and caches the proxy only once, so later changes to the
 * port file do not affect the cached proxy.
 */
using System;
using System.Text;

namespace DORTAVO.Installer.Remoting
{
    public class ServiceFactory
    {
        private static ServiceFactory instance;
        private ISetupRemoteSerivce RemoteService = null;

        private ServiceFactory()
        {
        }

        public static ServiceFactory GetInstance()
        {
            lock (typeof(ServiceFactory))
            {
                if (instance == null)
                {
                    instance = new ServiceFactory();
                }
            }

            return instance;
        }

        public ISetupRemoteSerivce GetRemoteService()
        {
            int port = 0;
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SampleVendor\Setup\RemotePort.bl");

            if (System.IO.File.Exists(path) == false)
            {
                throw new ApplicationException("リモートポート設定ファイルが見つかりません");
            }

            try
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(path))
                {
                    // Only the first line is used; an empty file yields port 0, and non-numeric
                    // text throws, which is caught below.
                    port = Convert.ToInt32(reader.ReadLine());
                }
            }
            catch
            {
                throw new ApplicationException("リモートポート設定ファイルにアクセスできない、または破損しています");
            }

            if (this.RemoteService == null)
            {
                // Rechecked inside the lock so concurrent first callers create a single proxy.
                lock (this)
                {
                    if (this.RemoteService == null)
                    {
                        StringBuilder url = new StringBuilder("tcp://localhost");
                        url.Append(":");
                        url.Append(port);
                        url.Append("/");
                        url.Append(ServiceName.Name);

                        // GetObject only builds a proxy, so an unreachable server fails on the
                        // first method call.
                        RemoteService = (ISetupRemoteSerivce)Activator.GetObject(typeof(ISetupRemoteSerivce), url.ToString());
                    }
                }
            }
            
            return this.RemoteService;
        }
    }
}
