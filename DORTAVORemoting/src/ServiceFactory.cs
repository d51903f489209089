using System;
using System.Text;

namespace DORTAVO.Remoting
{
    /// <summary>
    /// サーバー側からオブジェクトを返すクラス
    /// </summary>
    public class ServiceFactory
    {
        //単一のオブジェクトを返すことをシステムから強制する実装
        private static ServiceFactory instance;

        /// <summary>
        /// Cached proxy shared by both overloads, so whichever overload runs first fixes the port
        /// for the life of this instance.
        /// </summary>
        private IRemoteService RemoteService;

        /// <summary>
        /// サーバ側からオブジェクトを返す
        /// </summary>
        private ServiceFactory()
        {
        }

        /// <summary>
        /// サーバ側からreturnしてもらうインスタンスを生成する
        /// </summary>
        /// <returns>return ServiceFactory();</returns>
        public static ServiceFactory GetInstance()
        {
            //まだ作成されていない時は、インスタンスを作成する
            if (instance == null)
            {
                lock (typeof(ServiceFactory))
                {
                    // Checked again inside the lock so two threads that both saw null do not each
                    // create a factory.
                    if (instance == null)
                    {
                        instance = new ServiceFactory();
                    }
                }
            }
            //既に作成されていれば、インスタンスを返すだけ
            return instance;
        }

        /// <summary>
        /// リモーティングで使用するオブジェクトを返す。
        /// </summary> 
        /// <returns></returns>
        [System.Obsolete]
        public IRemoteService GetRemoteService(int Port)
        {
            if (RemoteService == null)
            {
                lock (this)
                {
                    if (RemoteService == null)
                    {
                        StringBuilder objectURI = new StringBuilder("tcp://localhost");
                        objectURI.Append(":");
                        objectURI.Append(Port);
                        objectURI.Append("/");
                        objectURI.Append(ServiceName.Name);
                        RemoteService = (IRemoteService)Activator.GetObject(typeof(IRemoteService), objectURI.ToString());
                    }
                }
            }

            return RemoteService;
        }

        /// <summary>
        /// リモーティングで使用するオブジェクトを返す。
        /// </summary> 
        /// <returns></returns>
        public IRemoteService GetRemoteService()
        {
            System.Int32 RemotePort = 0;
            String RemotePortFilePath = String.Format("{0}\\SampleVendor\\RemotePort.bl", System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            /* リモートポート設定ファイルが存在しません */
            if (!System.IO.File.Exists(RemotePortFilePath))
            {
                // This check comes before the cache check, so a missing file throws even when a
                // proxy is already cached.
                throw new ApplicationException("リモートポート設定ファイルが見つかりません");
            }
            try
            {
                using (System.IO.StreamReader Reader = new System.IO.StreamReader(RemotePortFilePath))
                {
                    // Only the first line is read; an empty file yields null, which
                    // Convert.ToInt32 turns into port 0, while non-numeric text throws and is
                    // rethrown below as ApplicationException.
                    RemotePort = System.Convert.ToInt32(Reader.ReadLine());
                }
            }
            catch
            {
                throw new ApplicationException("リモートポート設定ファイルにアクセスできない、または破損しています");
            }

            if (RemoteService == null)
            {
                lock (this)
                {
                    if (RemoteService == null)
                    {
                        StringBuilder objectURI = new StringBuilder("tcp://localhost");
                        objectURI.Append(":");
                        objectURI.Append(RemotePort);
                        objectURI.Append("/");
                        objectURI.Append(ServiceName.Name);
                        // GetObject only builds a proxy without contacting the server, so a wrong
                        // port first shows up when a method is called.
                        RemoteService = (IRemoteService)Activator.GetObject(typeof(IRemoteService), objectURI.ToString());
                    }
                }
            }

            return RemoteService;
        }
    }
}
