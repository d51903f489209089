/*
 * Serializable description of the product whose registry values IRemoteService.GetRegistryInfo and
 * SetRegistryInfo read or write. It holds the product code, whether the target is a client or a
 * service, and the service name used when it is a service. Both strings are normalized lazily, so
 * a null field reads back as an empty string. Nothing here checks that TargetServiceName is set
 * when ApplicationType is Service.
 */
using System;

namespace DORTAVO.Remoting
{
    /// <summary>
    /// レジストリ読み書きの対象プロダクトの情報を格納するクラス
    /// </summary>
    [Serializable]
    public class RegistryTargetProductInfo
    {
        /// <summary>
        /// プロダクトコードを保持する
        /// </summary>
        private string m_productCode;

        /// <summary>
        /// アプリケーションの種類を保持する
        /// </summary>
        private ApplicationType m_applicationType;

        /// <summary>
        /// サービスの場合はサービス名を保持する
        /// </summary>
        private string m_targetServiceName;

        /// <summary>
        /// プロダクトコードを取得または設定する。
        /// </summary>
        public string ProductCode
        {
            get
            {
                // The empty string is stored back on first read, so later reads return it without
                // another check.
                if (m_productCode == null)
                {
                    m_productCode = string.Empty;
                }
                return m_productCode;
            }
            set
            {
                m_productCode = value;
            }
        }

        /// <summary>
        /// アプリケーションの種類を取得または設定する。
        /// </summary>
        public ApplicationType ApplicationType
        {
            get
            {
                // An unset value reads as Client, because Client is the first ApplicationType
                // member.
                return m_applicationType;
            }
            set
            {
                m_applicationType = value;
            }
        }

        /// <summary>
        /// サービスの場合はサービス名を取得または設定する。
        /// </summary>
        public string TargetServiceName
        {
            get
            {
                // For a Client target this is typically left unset and reads as empty. The getter
                // applies the same lazy null-to-empty rule either way.
                if (m_targetServiceName == null)
                {
                    m_targetServiceName = string.Empty;
                }
                return m_targetServiceName;
            }
            set
            {
                m_targetServiceName = value;
            }
        }

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        public RegistryTargetProductInfo()
        {
        }

        /// <summary>
        /// 値を指定して、インスタンスを初期化する。
        /// </summary>
        /// <param name="ProductCode">プロダクトコード</param>
        /// <param name="ApplicationType">アプリケーションの種類</param>
        /// <param name="TargetServiceName">サービス名</param>
        public RegistryTargetProductInfo(string ProductCode, ApplicationType ApplicationType, string TargetServiceName)
        {
            // The values go through the setters, so null strings stay null in the fields until
            // first read.
            this.ProductCode = ProductCode;
            this.ApplicationType = ApplicationType;
            this.TargetServiceName = TargetServiceName;
        }
    }
}
