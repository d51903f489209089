/*
 * Serializable snapshot of a product update, returned by IRemoteService.GetProductUpdateStatus.
 * CurrentJobState names the phase in progress, and the three strings describe the product, version
 * and status text. Each phase other than None has its own UpdateStatusData holding a job status
 * and a progress number. The string fields start empty, and their setters turn null into an empty
 * string, so the getters never return null. The five phase objects are created with the instance
 * and exposed through get-only properties, so callers update their Status and Progress in place
 * rather than replacing them.
 */
using System;

namespace DORTAVO.Remoting
{
    /// <summary>
    /// プロダクトアップデートの状態を格納するクラス
    /// </summary>
    [Serializable]
    public class ProductUpdateStatus
    {
        /// <summary>
        /// ジョブの状態
        /// </summary>
        public enum UpdateJobState
        {
            None,
            Download,
            Unzip,
            Install,
            Rollback,
            Cleanup,
        }

        /// <summary>
        /// ジョブの実行状態
        /// </summary>
        public enum UpdateJobStatus
        {
            Initializing,
            Processing,
            Completed,
            Error,
        }

        /// <summary>
        /// Defaults to None, the first UpdateJobState member, until a phase is set.
        /// </summary>
        private UpdateJobState m_currentJobState;
        /// <summary>
        /// Starting empty, combined with the null check in each setter, keeps these three strings
        /// non-null at all times.
        /// </summary>
        private string m_currentProduct = string.Empty;
        private string m_currentVersion = string.Empty;
        private string m_currentDescription = string.Empty;
        /// <summary>
        /// Created eagerly and never reassigned, so DownloadStatus and the other four getters
        /// always return the same non-null object for this instance.
        /// </summary>
        private UpdateStatusData m_downloadStatus = new UpdateStatusData();
        private UpdateStatusData m_unzipStatus = new UpdateStatusData();
        private UpdateStatusData m_installStatus = new UpdateStatusData();
        private UpdateStatusData m_rollbackStatus = new UpdateStatusData();
        private UpdateStatusData m_cleanupStatus = new UpdateStatusData();

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        public ProductUpdateStatus()
        {
        }

        /// <summary>
        /// アップデート対象のプロダクト名を取得または設定する。
        /// </summary>
        public string CurrentProduct
        {
            get { return m_currentProduct; }
            set 
            { 
                // Normalization happens in the setter, unlike the other data classes here, which
                // normalize in the getter. For example, CurrentProduct = null stores an empty
                // string immediately.
                m_currentProduct = value;
                if (m_currentProduct == null)
                {
                    m_currentProduct = string.Empty;
                }
            }
        }

        /// <summary>
        /// アップデート対象のバージョンを取得または設定する。
        /// </summary>
        public string CurrentVersion
        {
            get {return m_currentVersion; }
            set 
            { 
                m_currentVersion = value;
                if (m_currentVersion == null)
                {
                    m_currentVersion = string.Empty;
                }
            }
        }

        /// <summary>
        /// アップデート状態の説明を取得または設定する。
        /// </summary>
        public string CurrentDescription
        {
            get { return m_currentDescription; }
            set 
            { 
                m_currentDescription = value;
                if (m_currentDescription == null)
                {
                    m_currentDescription = string.Empty;
                }
            }
        }

        /// <summary>
        /// アップデート状態を取得または設定する。
        /// </summary>
        public UpdateJobState CurrentJobState
        {
            get { return m_currentJobState; }
            set { m_currentJobState = value; }
        }

        /// <summary>
        /// ダウンロード状態を取得する。
        /// </summary>
        public UpdateStatusData DownloadStatus
        {
            get { return m_downloadStatus; }
        }

        /// <summary>
        /// 展開状態を取得する。
        /// </summary>
        public UpdateStatusData UnzipStatus
        {
            get { return m_unzipStatus; }
        }

        /// <summary>
        /// インストール状態を取得する。
        /// </summary>
        public UpdateStatusData InstallStatus
        {
            get { return m_installStatus; }
        }

        /// <summary>
        /// ロールバック状態を取得する。
        /// </summary>
        public UpdateStatusData RollbackStatus
        {
            get { return m_rollbackStatus; }
        }

        /// <summary>
        /// 後処理状態を取得する。
        /// </summary>
        public UpdateStatusData CleanupStatus
        {
            get { return m_cleanupStatus; }
        }

        /// <summary>
        /// 状態情報を格納するクラス
        /// </summary>
        [Serializable]
        public class UpdateStatusData
        {
            /// <summary>
            /// Defaults to Initializing, the first UpdateJobStatus member, and progress defaults to
            /// 0.
            /// </summary>
            private UpdateJobStatus m_status;
            private int m_progress;

            /// <summary>
            /// インスタンスを初期化する。
            /// </summary>
            public UpdateStatusData()
            {
            }

            /// <summary>
            /// 実行状態を取得または設定する。
            /// </summary>
            public UpdateJobStatus Status
            {
                get { return m_status; }
                set { m_status = value; }
            }

            /// <summary>
            /// 進捗を取得または設定する。
            /// </summary>
            public int Progress
            {
                // Progress is not range-checked here. Any int set by the producer is returned
                // unchanged.
                get { return m_progress; }
                set { m_progress = value; }
            }
        }
    }
}
