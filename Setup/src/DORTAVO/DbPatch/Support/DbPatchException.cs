/*
 * Exception type for the database patch tool that carries an ErrorCode beside the message, so
 * callers such as the CSV importer report which stage failed; the code is set once at construction
 * and shown first by ToString.
 */
using System;

namespace DORTAVO.DbPatch.Support
{
    /// <summary>
    /// データベースパッチ専用例外クラス
    /// </summary>
    public class DbPatchException : ApplicationException
    {
        private DORTAVO.DbPatch.Data.ErrorCode m_errorCode;

        #region コンストラクタ

        /// <overloads> パラメータ数が異なる複数版コンストラクタ（オーバーロード）</overloads>
        /// <summary>コンストラクタ</summary>
        public DbPatchException()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="message">エラーメッセージ</param>
        public DbPatchException(DORTAVO.DbPatch.Data.ErrorCode errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="message">エラーメッセージ</param>
        /// <param name="innerException">InnerExeption</param>
        public DbPatchException(DORTAVO.DbPatch.Data.ErrorCode errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        #endregion

        #region プロパティ

        /// <summary>エラーコード</summary>
        public DORTAVO.DbPatch.Data.ErrorCode ErrorCode
        {
            get { return m_errorCode; }
            // Private setter: only the constructors assign the code, and the parameterless
            // constructor leaves the enum's default value.
            private set { m_errorCode = value; }
        }

        #endregion

        #region パブリック メソッド
        /// <summary>
        /// 文字列表現を取得します
        /// </summary>
        /// <returns>文字列</returns>
        public override string ToString()
        {
            // Example shape: ConnectionOpenFailed : "message"
            // (DORTAVO.DbPatch.Support.DbPatchException); the inner exception is not included.
            return string.Format("{0} : \"{1}\" ({2})", ErrorCode.ToString(), Message, this.GetType().ToString());
        }

        #endregion
    }
}
