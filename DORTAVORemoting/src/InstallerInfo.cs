/*
 * Serializable result of IRemoteService.GetInstallerInfo. It carries a flag for whether the update
 * concerns PMC itself, the path of the installer executable, and an integer progress value named
 * Remaining. Only the path has special handling: a null path reads back as an empty string.
 */
using System;

namespace DORTAVO.Remoting
{
    /// <summary>
    /// 社内向けインストーラ情報を格納するクラス
    /// </summary>
    [Serializable]
    public class InstallerInfo
    {
        /// <summary>
        /// PMC自身のアップデート状態を保持する
        /// </summary>
        private bool m_isPMC;

        /// <summary>
        /// アップデートに使用するファイルのパスを保持する
        /// </summary>
        private string m_installerExecutableFilePath;

        /// <summary>
        /// アップデート状況を保持する
        /// </summary>
        private int m_remaining;

        /// <summary>
        /// PMC自身のアップデート状態を取得または設定する。
        /// </summary>
        public bool IsPMC
        {
            get { return m_isPMC; }
            set { m_isPMC = value; }
        }

        /// <summary>
        /// アップデートに使用するファイルのパスを取得または設定する。
        /// </summary>
        public string InstallerExecutableFilePath
        {
            get
            {
                // A null field is replaced by an empty string on first read and stored, so the
                // getter never returns null.
                if (m_installerExecutableFilePath == null)
                {
                    m_installerExecutableFilePath = string.Empty;
                }
                return m_installerExecutableFilePath; 
            }
            set { m_installerExecutableFilePath = value; }
        }

        /// <summary>
        /// アップデート状況を取得または設定する。
        /// </summary>
        public int Remaining
        {
            // No range is enforced. The value is whatever the producer set, and 0 when never set.
            get { return m_remaining; }
            set { m_remaining = value; }
        }

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        public InstallerInfo()
        {
        }

        /// <summary>
        /// 値を指定して、インスタンスを初期化する。
        /// </summary>
        /// <param name="IsPMC">PMCのアップデート判定</param>
        /// <param name="InstallerExecutableFilePath">アップデートに使用するファイルのパス</param>
        /// <param name="Remaining">アップデート状況</param>
        public InstallerInfo(bool IsPMC, string InstallerExecutableFilePath, int Remaining)
        {
            // The setters are used, so a null path argument is stored as null until it is first
            // read.
            this.IsPMC = IsPMC;
            this.InstallerExecutableFilePath = InstallerExecutableFilePath;
            this.Remaining = Remaining;
        }
    }
}
