/*
 * Splits a SQL script file into blocks at lines that exactly equal a delimiter, which is "GO" by
 * default. ReadNextBlock reads lines up to the next delimiter line or the end of the file and
 * joins them with CR LF. Enumerating the reader calls ReadNextBlock until it returns null. Open
 * must be called first. Errors are caught and passed to PatchExceptionEvent, or logged to the
 * console and trace when nobody subscribes, after which the method returns false or null.
 * DbPatchSqlImporter creates one reader per file and subscribes a handler that rethrows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using DORTAVO.DbPatch.Support;
using DORTAVO.DbPatch.Event;

namespace DORTAVO.DbPatch.IO
{
    /// <summary>
    /// SQL ファイルを解析し、各ブロック毎に抜き出すクラスです
    /// </summary>
    public class DbPatchSqlReader : IEnumerable<string>, IDisposable
    {
        #region Member Variable -

        /// <summary>
        /// Lines are compared with string.Equals, which is ordinal and case-sensitive. A line "go",
        /// or "GO" with a trailing space, is not treated as a delimiter.
        /// </summary>
        public static readonly string DEFAULT_DELIMITER = "GO";

        private bool m_bIsDisposed;
        private bool m_bIsOpen;
        private string m_sqlDelimiter = DEFAULT_DELIMITER;
        private bool m_bIncludeDelimiter;
        private StreamReader m_reader;

        public event EventHandler<PatchExceptionEventArgs> PatchExceptionEvent;
        #endregion

        #region Constructor -

        /// <summary>
        /// インスタンスのデフォルトのコンストラクタ
        /// </summary>
        public DbPatchSqlReader()
            : base()
        {
        }

        /// <summary>
        /// A null delimiter passed here becomes DEFAULT_DELIMITER through the property setter.
        /// </summary>
        public DbPatchSqlReader(string sqlDelimiter, bool bIncludeDelimiter)
        {
            this.SqlDelimiter = sqlDelimiter;
            this.IncludeDelimiter = bIncludeDelimiter;
        }

        #endregion

        #region Property -

        /// <summary>
        /// 既に格納されているリソースへのアンマネージド参照を解放すべき
        /// </summary>
        public bool IsDisposed
        {
            get { return m_bIsDisposed; }
            private set { m_bIsDisposed = value; }
        }
        /// <summary>
        /// ファイルオープンフラグ
        /// </summary>
        public bool IsOpen
        {
            get { return m_bIsOpen; }
            protected set { m_bIsOpen = value; }
        }
        /// <summary>
        /// ＳＱＬテキキストの分割文字
        /// </summary>
        public string SqlDelimiter
        {
            get { return m_sqlDelimiter; }
            set
            {
                m_sqlDelimiter = value;
                // Only null is replaced; an empty string is kept. With an empty delimiter every
                // blank line ends a block. DbPatchSqlImporter substitutes the default before
                // creating the reader, so it never passes an empty delimiter.
                if (m_sqlDelimiter == null) { m_sqlDelimiter = DEFAULT_DELIMITER; }
            }
        }
        /// <summary>
        /// デリミタを含むかどうかのフラグ
        /// </summary>
        public bool IncludeDelimiter
        {
            get { return m_bIncludeDelimiter; }
            set { m_bIncludeDelimiter = value; }
        }
        /// <summary>
        /// シーケンシャル リーダ
        /// </summary>
        public StreamReader Reader
        {
            get { return m_reader; }
            set { m_reader = value; }
        }
        #endregion

        #region Method of Object -

        /// <summary>
        /// 現在のオブジェクトにユーザーがわかりやすい形の文字列表現を取得する。
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.GetType().ToString());
            sb.Append(" [");
            sb.AppendFormat("IsOpen={0}", IsOpen.ToString());
            sb.Append(",");
            // Example result: DORTAVO.DbPatch.IO.DbPatchSqlReader
            // [IsOpen=False,SqlDelimiter="GO",IncludeDelimiter=False].
            sb.AppendFormat("SqlDelimiter=\"{0}\"", SqlDelimiter.ToString());
            sb.Append(",");
            sb.AppendFormat("IncludeDelimiter={0}", IncludeDelimiter.ToString());
            sb.Append("]");
            return sb.ToString();
        }

        #endregion

        #region Open/Close -

        /// <summary>
        /// SQL ファイルをオープンします。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool Open(string path)
        {
            return Open(path, null);
        }
        /// <summary>
        /// SQL ファイルを指定したエンコーディングでオープンします。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public bool Open(string path, Encoding encoding)
        {
            // Closing first releases any stream that is already open before the new file is
            // opened.
            Close();
            // 読み込みクラスを作成
            try
            {
                if (encoding == null)
                {
                    encoding = Encoding.Default;
                }
                // A byte order mark found in the file overrides the given encoding, because this
                // constructor detects such marks.
                Reader = new StreamReader(path , encoding);
                IsOpen = true;
                return true;
            }
            catch (Exception ex)
            {
                CallExceptionEvent(ex, "DbPatchSqlReader.Open(string,Encoding)");
            }
            return false;
        }
        /// <summary>
        /// SQL ファイルをクローズします。
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            if (IsOpen == false) return true;
            try
            {
                // IsOpen is cleared before the stream is closed, so the reader counts as closed
                // even if closing the stream throws.
                IsOpen = false;
                Reader.Close();
                Reader = null;
                return true;
            }
            catch (Exception ex)
            {
                CallExceptionEvent(ex, "DbPatchSqlReader.Close()");
            }
            return false;
        }

        #endregion

        #region Read -

        /// <summary>
        /// SQL ファイルから、ＳＱＬステートメントを抜き出し、一ブロックずつ返します。
        /// </summary>
        /// <returns></returns>
        public string ReadNextBlock()
        {
            string resultSql = null;
            // A reader that is not open returns null, which ends any enumeration.
            if (IsOpen == false) return resultSql;
            try
            {
                StringBuilder sb = new StringBuilder();
                // bRead tells end of file (null) apart from a block that has lines but no text
                // (""). DbPatchSqlImporter skips the empty blocks.
                bool bRead = false;
                string readStr = null;
                while ((readStr = Reader.ReadLine()) != null)
                {
                    bRead = true;
                    // デリミタの存在をチェックする
                    bool bChanged = false;
                    if (readStr.Equals(SqlDelimiter))
                    {
                        bChanged = true;
                    }
                    // The delimiter line is kept in the block only when IncludeDelimiter is true.
                    if (bChanged == false || this.IncludeDelimiter)
                    {
                        // 一行目でなければ前の行の後に改行
                        if (sb.Length > 0) { sb.Append("\r\n"); }
                        // 空行でなければデータを格納
                        if (readStr.Length > 0) { sb.Append(readStr); }
                    }
                    // デリミタが見つかったら終了
                    if (bChanged)
                    {
                        // The lines after the delimiter stay in the stream for the next call.
                        break;
                    }
                }
                // ＳＱＬステートメントブロックで１行以上読み込みがあった場合
                if (bRead == true)
                {
                    // A file whose last block has no delimiter still returns that block. A file
                    // that ends right after "GO" gives null on the next call.
                    resultSql = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                // Unless a handler throws, null is returned and the lines already read for this
                // block are lost.
                CallExceptionEvent(ex, "DbPatchSqlReader.ReadNextBlock()");
            }
            return resultSql;
        }

        #endregion

        #region Implement of IDisposable -----------------------------
        /// <summary>
        /// リソースを解放します。
        /// </summary>
        /// <param name="disposing">trueの場合、Dispose()メソッドに依り呼ばれた事を表す</param>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            if (disposing)
            {
                this.Close();
            }
            IsDisposed = true;
        }

        #endregion

        #region Implement of PatchExceptionEvent

        /// <summary>
        /// <see cref="PatchExceptionEvent">PatchExceptionEvent</see>を処理する
        /// </summary>
        /// <param name="error">エラー情報</param>
        /// <param name="method">エラー情報を生成したメソッド名</param>
        protected void CallExceptionEvent(Exception error, string method)
        {
            if (PatchExceptionEvent != null)
            {
                PatchExceptionEvent(this,new PatchExceptionEventArgs(error, method));
            }
            else
            {
                string msg = PatchExceptionEventArgs.ToString(error, method);
                System.Console.WriteLine(msg);
                System.Diagnostics.Trace.WriteLine(msg);
            }
        }

        #endregion

        #region Implement of IEnumerable<string> -

        /// <summary>
        /// SQL ファイル中の各ＳＱＬステートメントブロックを順に返します。
        /// </summary>
        /// <returns></returns>
        public IEnumerator<string> GetEnumerator()
        {
            // Enumeration is lazy and continues from the stream's current position. It does not
            // restart at the top of the file.
            string curItem = null;
            while ((curItem = ReadNextBlock()) != null)
            {
                yield return curItem;
            }
        }

        #endregion
        #region Implement of IEnumerable -

        /// <summary>
        /// 総称された列挙子を返します。
        /// </summary>
        /// <returns></returns>
        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            // This explicit interface member delegates to the public GetEnumerator.
            return GetEnumerator();
        }

        /// <summary>
        /// 列挙子を返します。
        /// </summary>
        /// <returns></returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw (new NotImplementedException("このメソッドは実装されていないため、使用することはできません"));
        }

        #endregion

        #region Implement of IDisposable ------------------------

        /// <summary>
        /// リソースを解放します。
        /// </summary>
        public void Dispose()
        {
            // Dispose closes the file through Close, and calls after the first return early.
            Dispose(true);
            // ファイナライザと別に呼ばれる時, ガベージ コレクタにこのオブジェクトのクリーンアップをしないように通知する
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// リソースを解放します。
        /// </summary>
        void IDisposable.Dispose()
        {
            // This runs when the object is disposed through an IDisposable reference, and it does
            // the same work as the public Dispose.
            Dispose(true);
            // ファイナライザと別に呼ばれる時, ガベージ コレクタにこのオブジェクトのクリーンアップをしないように通知する
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
