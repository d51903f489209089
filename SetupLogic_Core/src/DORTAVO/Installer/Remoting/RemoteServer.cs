/*
 * Hosts SetupLogicCore as a singleton remoting service named SetupRemoteService on a TCP channel
 * that accepts only local requests. CreateRemoteService tries successive ports until one registers
 * and passes the chosen port back through the ref parameter. The static channel field allows one
 * server at a time, and ReleaseRemoteService clears it so a new server can start.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using DORTAVO.Installer.Core;

namespace DORTAVO.Installer.Remoting
{
    /// <summary>
    /// リモートサーバ
    /// </summary>
    public class RemoteServer
    {
        /// <summary>
        /// チャンネル
        /// </summary>
        private static TcpServerChannel m_channel;

        /// <summary>
        /// RemoteServerを起動
        /// </summary>
        /// <param name="port">ポート番号</param>
        /// <returns>取得結果</returns>
        public static Int32 CreateRemoteService(ref Int32 port)
        {
            if (m_channel != null)
            {
                throw new ApplicationException("リモートサービスは既に開始されています。");
            }

            // Port 0 is raised to 1 so the search starts at a real port number.
            if (port == 0)
                port++;
            Boolean flag = false;

            // Up to 10000 ports are tried, each failure moving one higher; if 30001 is busy the
            // next try is 30002, and the final value of port is what the caller writes to the port
            // file.
            for (Int32 i = 0; i < 10000; i++)
            {
                try
                {
                    BinaryServerFormatterSinkProvider ssp = new BinaryServerFormatterSinkProvider();

					// The Low filter level limits the types the binary formatter will deserialize
					// in calls to the service.
					ssp.TypeFilterLevel = TypeFilterLevel.Low;

                    IDictionary properties = new Hashtable();

                    properties.Add("port", port);
                    // rejectRemoteRequests makes the channel accept connections only from this
                    // machine.
                    properties.Add("rejectRemoteRequests", true);
                    m_channel = new TcpServerChannel(properties, ssp);

                    // チャネルを登録する
                    ChannelServices.RegisterChannel(m_channel, false);

                    // リモートオブジェクトを公開する
                    RemotingConfiguration.RegisterWellKnownServiceType(
                        typeof(SetupLogicCore),
                        "SetupRemoteService",
                        WellKnownObjectMode.Singleton);

                    flag = true;

                    break;
                }
                catch (Exception)
                {
                    port++;
                }
            }

            if (flag)
            {
                return 0;
            }
            else
            {
                // -1 means every port tried failed; the caller then writes no port file.
                return -1;
            }
        }

        /// <summary>
        /// Remote Server を解放する
        /// </summary>
        public static void ReleaseRemoteService()
        {
            if (m_channel != null)
            {
                ChannelServices.UnregisterChannel(m_channel);
                m_channel = null;
            }
        }

    }
}
