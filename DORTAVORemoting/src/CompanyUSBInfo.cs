/*
 * Serializable set of credentials read from a company USB, passed to CompanyLogin,
 * AsyncCompanyLogin and PMCStarted on IRemoteService. Password and USBCode follow a lazy rule: a
 * null field becomes an empty string on first read. ConstantCode is kept as a raw byte array with
 * no normalization.
 */
using System;

namespace DORTAVO.Remoting
{
    /// <summary>
    /// ログインに使用する会社USBの情報を格納する
    /// </summary>
    [Serializable]
    public class CompanyUSBInfo
    {
        /// <summary>
        /// 使用者がPMC Webで作成したパスワードを保持する
        /// </summary>
        private string m_password;

        /// <summary>
        /// 社内USB作成時に渡したコードを保持する
        /// </summary>
        private string m_usbCode;

        /// <summary>
        /// 定数コードを保持する
        /// </summary>
        private byte[] m_constantCode;

        /// <summary>
        /// 使用者がPMC Webで作成したパスワードを取得または設定する。
        /// </summary>
        public string Password
        {
            get
            {
                // The empty string is written back into the field, so the getter has a side effect
                // on the first read after a null set.
                if (m_password == null)
                {
                    m_password = string.Empty;
                }

                return m_password;
            }
            set
            {
                m_password = value;
            }
        }

        /// <summary>
        /// 社内USB作成時に渡したコードを取得または設定する。
        /// </summary>
        public string USBCode
        {
            get
            {
                // Same lazy rule as Password; an unset USBCode reads as empty, never null.
                if (m_usbCode == null)
                {
                    m_usbCode = string.Empty;
                }
                return m_usbCode;
            }
            set
            {
                m_usbCode = value;
            }
        }

        /// <summary>
        /// 定数コードを取得または設定する。
        /// </summary>
        public byte[] ConstantCode
        {
            get
            {
                // Returns the stored array reference itself. It is null until set, and changes
                // made through it by a caller change this instance.
                return m_constantCode;
            }
            set
            {
                m_constantCode = value;
            }
        }

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        public CompanyUSBInfo()
        {
        }

        /// <summary>
        /// 値を指定して、インスタンスを初期化する。
        /// </summary>
        /// <param name="Password">パスワード</param>
        /// <param name="USBCode">USBコード</param>
        /// <param name="ConstantCode">定数コード</param>
        public CompanyUSBInfo(string Password, string USBCode, byte[] ConstantCode)
        {
            // The setters are used, so null arguments stay null in the fields until the string
            // getters normalize them.
            this.Password = Password;
            this.USBCode = USBCode;
            this.ConstantCode = ConstantCode;
        }
    }
}
