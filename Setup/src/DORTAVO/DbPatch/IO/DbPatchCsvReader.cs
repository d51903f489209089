/*
 * Reads a CSV file one record at a time. ReadLine collects characters up to a CR LF that lies
 * outside double quotes, so a quoted field may contain line breaks, and ReadNextRecord passes that
 * text to CSVAnalysis.GetSplittedStrAllLine to split it into fields. Open must be called before
 * reading, and enumerating the reader then yields records until the end of the file. Errors during
 * open, close and read are caught and passed to PatchExceptionEvent, or written to the console and
 * trace when no handler is attached. After an error the method returns false or null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using BlukCopyToSqlServer;
using DORTAVO.DbPatch.Support;
using DORTAVO.DbPatch.Event;


namespace DORTAVO.DbPatch.IO
{
    /// <summary>
    /// CSV ファイルを解析し、各レコード毎に抜き出すクラスです
    /// </summary>
    public class DbPatchCsvReader : IEnumerable<string[]>, IDisposable
    {
        #region Member Variable -

        private bool m_bIsDisposed;
        private bool m_bIsOpen;
        private StreamReader m_reader;

        /// <summary>
        /// If a handler is attached, it receives every caught error. If the handler throws, the
        /// exception leaves the reader method that caught the original error.
        /// </summary>
        public event EventHandler<PatchExceptionEventArgs> PatchExceptionEvent;
        #endregion

        #region Constructor -

        /// <summary>
        /// インスタンスのデフォルトのコンストラクタ
        /// </summary>
        public DbPatchCsvReader()
            : base()
        {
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
                // Example result: "DORTAVO.DbPatch.IO.DbPatchCsvReader [IsOpen=True]".
                sb.Append(this.GetType().ToString());
                sb.Append(" [");
                sb.AppendFormat("IsOpen={0}", IsOpen.ToString());
                sb.Append("]");
                return sb.ToString();
            }

            #endregion

        #region Open/Close -

            /// <summary>
            /// CSV ファイルをオープンします。
            /// </summary>
            /// <param name="path"></param>
            /// <returns></returns>
            public bool Open(string path)
            {
                // A null encoding becomes Encoding.Default inside the two-argument overload.
                return Open(path, null);
            }

            /// <summary>
            /// CSV ファイルを指定したエンコーディングでオープンします。
            /// </summary>
            /// <param name="path"></param>
            /// <param name="encoding"></param>
            /// <returns></returns>
            public bool Open(string path, Encoding encoding)
            {
                // Closing first releases any stream that is already open, so the same instance can
                // be reopened on another file.
                Close();
                // 読み込みクラスを作成
                try
                {
                if (encoding == null)
                {
                    encoding = Encoding.Default;
                }
                // This StreamReader constructor also detects a byte order mark, and a mark found
                // in the file takes precedence over the given encoding.
                Reader = new StreamReader(path, encoding);
                IsOpen = true;
                return true;
                }
                catch (Exception ex)
                {
                    // If no handler throws, IsOpen stays false and the method returns false.
                    CallExceptionEvent(ex, "DbPatchCsvReader.Open(string,Encoding)");
                }
                return false;
            }

            /// <summary>
            /// CSV ファイルをクローズします。
            /// </summary>
            /// <returns></returns>
            public bool Close()
            {
                // When the reader is already closed, Close returns true without doing anything, so
                // calling it again is harmless.
                if (IsOpen == false)
                    return true;
                try
                {
                    // IsOpen is cleared before the stream is closed. The reader therefore counts
                    // as closed even if Reader.Close throws.
                    IsOpen = false;
                    Reader.Close();
                    Reader = null;
                    return true;
                }
                catch (Exception ex)
                {
                    CallExceptionEvent(ex, "DbPatchCsvReader.Close()");
                }
                return false;
            }

            #endregion

        #region Read -

            /// <summary>
            /// Returns null at end of file, when the reader is not open, or after an error that no
            /// handler turned into an exception. Each of these ends the enumeration.
            /// </summary>
            public string[] ReadNextRecord()
            {
                string[] resultRecord = null;
                try
                {
                    string readStr = ReadLine();
                    if (readStr != null)
                    {
                        // The one logical line goes in as a one-element array, and only the first
                        // row of the result is used.
                        List<List<string>> aClmDatList = CSVAnalysis.GetSplittedStrAllLine(new string[] { readStr });
                        // If the analysis returns no rows, null is returned, and that also ends
                        // the enumeration.
                        if (aClmDatList.Count > 0) 
                        {
                            resultRecord = aClmDatList[0].ToArray();
                            aClmDatList[0].Clear();
                            aClmDatList.Clear();
                        }
                        aClmDatList = null;
                    }
                }
                catch (Exception ex)
                {
                    CallExceptionEvent(ex, "DbPatchCsvReader.ReadNextRecord()");
                }
                return resultRecord;
            }
            #endregion

        #region Implement of IDisposable ============================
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
                // With no subscriber, the error is only logged. The caller then sees only the
                // false or null return.
                if (PatchExceptionEvent != null)
                {
                    PatchExceptionEvent(this, new PatchExceptionEventArgs(error, method));
                }
                else
                {
                    string msg = PatchExceptionEventArgs.ToString(error, method);
                    System.Console.WriteLine(msg);
                    System.Diagnostics.Trace.WriteLine(msg);
                }
            }

            #endregion

        /// <summary>
        /// Returns the next non-empty logical line without its closing CR LF, or null at end of
        /// file or when the reader is closed.
        /// </summary>
        private string ReadLine()
            {
                string resultLine = null;
                // Peek returns -1 at end of stream, so null is returned and the enumeration stops.
                // An empty line (CR LF alone) is skipped and the next line is read.
                while (resultLine == null && IsOpen && Reader.Peek() != -1)
                {
                    StringBuilder bufferLine = new StringBuilder();

                    // bDQ flips on every double quote. A doubled quote ("") inside a quoted field
                    // flips it twice and leaves it unchanged.
                    bool bDQ = false;
                    int iPeek = 0;
                    while ((iPeek = Reader.Read()) != -1)
                    {
                        char readChar = Convert.ToChar(iPeek);
                        if (readChar == '\r')
                        {
                            // A CR as the last character makes Peek return -1, which is kept as a
                            // bare CR below.
                            int iPeek2 = Reader.Peek();
                            char readChar2 = iPeek2 == -1 ? '\r' : Convert.ToChar(iPeek2);
                            // Only a CR LF pair outside quotes ends the line. A CR LF inside
                            // quotes is kept: the CR is appended here, and the LF is appended on
                            // the next pass as an ordinary character. A lone CR or a lone LF is
                            // kept as data.
                            if (readChar2 == '\n' && bDQ == false)
                            {
                                //改行取り除き
                                iPeek = Reader.Read();
                                break;
                            }
                            else
                            {
                                bufferLine.Append(readChar);
                            }
                        }
                        else
                        {
                            if (readChar == '"')
                            {
                                bDQ = !bDQ;
                            }
                            bufferLine.Append(readChar);
                        }
                    }

                    // An empty line (CR LF alone) gives an empty buffer, and the loop reads on.
                    if (bufferLine.Length > 0)
                    {
                        resultLine = bufferLine.ToString();
                        bufferLine.Remove(0, bufferLine.Length);
                    }
                }
                return resultLine;
            }

            #region Implement of IEnumerable<string[]> -

            /// <summary>
            /// Enumeration is lazy and reads on from the stream's current position. A second
            /// enumeration continues where the first stopped; it does not restart from the top of
            /// the file.
            /// </summary>
            public IEnumerator<string[]> GetEnumerator()
            {
                string[] curItem = null;
                while ((curItem = ReadNextRecord()) != null)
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
            IEnumerator<string[]> IEnumerable<string[]>.GetEnumerator()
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
                // This runs when the object is disposed through an IDisposable reference, and it
                // does the same work as the public Dispose.
                Dispose(true);
                // ファイナライザと別に呼ばれる時, ガベージ コレクタにこのオブジェクトのクリーンアップをしないように通知する
                GC.SuppressFinalize(this);
            }

        #endregion

    }
}
