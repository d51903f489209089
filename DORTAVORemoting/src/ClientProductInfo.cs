/*
 * Serializable data holder describing one product: whether it is licensed, its code, its name, and
 * the paths to its icon and executable. IRemoteService.CompanyLogin returns a list of these
 * through its out parameter. Every string property accepts null on set. On read, null is replaced
 * by an empty string, which is then stored in the field, so callers never see null from a getter.
 * IsValidProduct has no such handling and defaults to false until it is set.
 */
using System;

namespace DORTAVO.Remoting
{
    /// <summary>
    /// プロダクト情報を格納するクラス
    /// </summary>
    [Serializable]
    public class ClientProductInfo
    {
        /// <summary>
        /// ライセンスありなしの判定を保持する
        /// </summary>
        private bool m_isValidProduct;
        
        /// <summary>
        /// プロダクトコードを保持する
        /// </summary>
        private string m_productCode;

        /// <summary>
        /// プロダクト名を保持する
        /// </summary>
        private string m_productName;

        /// <summary>
        /// アイコンファイルパスを保持する
        /// </summary>
        private string m_productIconFilePath;

        /// <summary>
        /// 実行ファイルパスを保持する
        /// </summary>
        private string m_productExecutableFilePath;

        /// <summary>
        /// ライセンスありなしの判定を取得または設定する。
        /// </summary>
        public bool IsValidProduct
        {
            get
            {
                return m_isValidProduct;
            }
            set
            {
                m_isValidProduct = value;
            }
        }

        /// <summary>
        /// プロダクトコードを取得または設定する。
        /// </summary>
        public string ProductCode
        {
            get
            {
                // Turns a null from construction or from the setter into an empty string on first
                // read and keeps it. Later reads return the same empty string.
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
        /// プロダクト名を取得または設定する。
        /// </summary>
        public string ProductName
        {
            get
            {
                // Same lazy null-to-empty rule as ProductCode. For example, new
                // ClientProductInfo(true, "A", null, null, null).ProductName returns an empty
                // string.
                if (m_productName == null)
                {
                    m_productName = string.Empty;
                }
                return m_productName;
            }
            set
            {
                m_productName = value;
            }
        }

        /// <summary>
        /// アイコンファイルパスを取得または設定する。
        /// </summary>
        public string ProductIconFilePath
        {
            get
            {
                // The path is returned as stored and is never checked for existence here. Only
                // null is normalized.
                if (m_productIconFilePath == null)
                {
                    m_productIconFilePath = string.Empty;
                }

                return m_productIconFilePath;
            }
            set
            {
                m_productIconFilePath = value;
            }
        }

        /// <summary>
        /// 実行ファイルパスを取得または設定する。
        /// </summary>
        public string ProductExecutableFilePath
        {
            get
            {
                // Same lazy normalization; an empty string is a possible value, so callers must
                // handle it.
                if (m_productExecutableFilePath == null)
                {
                    m_productExecutableFilePath = string.Empty;
                }
                return m_productExecutableFilePath;
            }
            set
            {
                m_productExecutableFilePath = value;
            }
        }

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        public ClientProductInfo()
        {
        }

        /// <summary>
        /// 値を指定して、インスタンスを初期化する。
        /// </summary>
        /// <param name="IsValidProduct">ライセンスの有無</param>
        /// <param name="ProductCode">プロダクトコード</param>
        /// <param name="ProductName">プロダクト名</param>
        /// <param name="ProductIconFilePath">アイコンファイルパス</param>
        /// <param name="ProductExecutableFilePath">実行ファイルパス</param>
        public ClientProductInfo(bool IsValidProduct, string ProductCode, string ProductName, string ProductIconFilePath, string ProductExecutableFilePath)
        {
            // Every argument goes through the property setters, so null string arguments are
            // stored as null and only become empty when first read.
            this.IsValidProduct = IsValidProduct;
            this.ProductCode = ProductCode;
            this.ProductName = ProductName;
            this.ProductIconFilePath = ProductIconFilePath;
            this.ProductExecutableFilePath = ProductExecutableFilePath;
        }
    }
}
