/*
 * Applies the SQL script files in one folder to a SQL Server database. Run lists the files in that
 * folder whose names match the extension pattern. For each file it opens a fresh SqlConnection,
 * has DbPatchSqlReader split the file into blocks at delimiter lines, and runs each block in its
 * own transaction. Failures come back as DbPatchException values rather than being thrown, so Run
 * goes on with the remaining files, raises SqlImported after each file, and throws the first error
 * only once every file has been tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;

using DORTAVO.DbPatch.Data;
using DORTAVO.DbPatch.Support;
using DORTAVO.DbPatch.Event;
using DORTAVO.DbPatch.IO;

namespace DORTAVO.DbPatch.DB
{
    /// <summary>
    /// SQL ファイルの内容を解析し、データベースに適用するクラスです
    /// </summary>
    public class DbPatchSqlImporter : IDisposable
    {
        #region Member Variable -

        private bool m_bIsDisposed;
        private string m_rootFolder = string.Empty;
        private string m_connection = string.Empty;
        /// <summary>
        /// When SqlFileExt is set to null, its setter puts back this ".sql" default rather than an
        /// empty string.
        /// </summary>
        private string m_sqlFileExt = ".sql";
        /// <summary>
        /// When this is empty, the first call to ReadSqlScriptFile stores
        /// DbPatchSqlReader.DEFAULT_DELIMITER here, so later files use that delimiter too.
        /// </summary>
        private string m_sqlDelimiter = string.Empty;
        private bool m_bIncludeDelimiter;
        /// <summary>
        /// Run starts its per-file counter from this value. After a run in which no file failed,
        /// EndIndex holds StartIndex plus the number of files processed.
        /// </summary>
        private int m_startIndex;
        private int m_endIndex;
        /// <summary>
        /// Holds the most recently created reader, so that Dispose can close it.
        /// </summary>
        private DbPatchSqlReader m_reader;
        /// <summary>
        /// Raised once per file, whether that file succeeded or failed. The sender is the counter
        /// boxed as an int, not this object, so handlers get the progress value by unboxing the
        /// sender.
        /// </summary>
        public event EventHandler SqlImported;

        /// <summary>
        /// In these formats, {0} is the exception message and {1} is the exception type name. {2}
        /// appears only in the script-read format and is the full path of the file.
        /// </summary>
        protected readonly string ERR_SCRIPT_READ_FAILED_F = "SQL スクリプトの読み込みが失敗：{0} ({1}) [{2}]";
        protected readonly string ERR_DATABASE_CONNECT_FAILED_F = "データベースの接続が失敗：{0} ({1})";
        protected readonly string ERR_DATABASE_TRANSACTION_FAILED_F = "データベースのトランザクションが失敗：{0} ({1})";
        protected readonly string ERR_DATABASE_EXECUTE_FAILED_F = "データベースの処理が失敗：{0} ({1})";
        protected readonly string ERR_DATABASE_ROLLBACK_FAILED_F = "データベースのロールバックが失敗：{0} ({1})";

        #endregion

        #region Constructor -

        /// <summary>
        /// インスタンスのデフォルトのコンストラクタ
        /// </summary>
        public DbPatchSqlImporter()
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
        /// SQLスクリプトファイルが格納されているフォルダのパス
        /// </summary>
        public string RootFolder
        {
            set
            {
                m_rootFolder = value;
                if (m_rootFolder == null) { m_rootFolder = string.Empty; }
            }
            get { return m_rootFolder; }
        }
        /// <summary>
        /// データベースへの接続を示す文字列
        /// </summary>
        public string Connection
        {
            set
            {
                m_connection = value;
                if (m_connection == null) { m_connection = string.Empty; }
            }
            get { return m_connection; }
        }
        /// <summary>
        /// SQLスクリプトファイルの拡張子
        /// </summary>
        public string SqlFileExt
        {
            set
            {
                m_sqlFileExt = value;
                if (m_sqlFileExt == null) { m_sqlFileExt = ".sql"; }
            }
            get { return m_sqlFileExt; }
        }
        /// <summary>
        /// ＳＱＬテキキストの分割文字
        /// </summary>
        public string SqlDelimiter
        {
            set
            {
                m_sqlDelimiter = value;
                // A null delimiter is stored as empty. This makes ReadSqlScriptFile fall back to
                // the reader's default delimiter.
                if (m_sqlDelimiter == null) { m_sqlDelimiter = string.Empty; }
            }
            get { return m_sqlDelimiter; }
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
        /// SQLステートメント開始インデクス
        /// </summary>
        public int StartIndex
        {
            get { return m_startIndex; }
            set { m_startIndex = value; }
        }
        /// <summary>
        /// SQLステートメント終了インデクス
        /// </summary>
        public int EndIndex
        {
            get { return m_endIndex; }
            set { m_endIndex = value; }
        }
        /// <summary>
        /// SQLファイルリーダープロパティ
        /// </summary>
        private DbPatchSqlReader Reader
        {
            get { return m_reader; }
            set { m_reader = value; }
        }

        #endregion

        #region Run -

        public void Run()
        {
            // Example: with StartIndex 10 and three files, SqlImported receives 11, 12 and 13, and
            // EndIndex becomes 13.
            int targetIndex = StartIndex;
            // SQLファイルを所得
            FileInfo[] files = new FileInfo[0];
            DirectoryInfo dir = new DirectoryInfo(RootFolder);
            // If the folder does not exist, no file is processed and no event is raised, and
            // EndIndex ends up equal to StartIndex.
            if (dir.Exists)
            {
                // GetFiles with a pattern searches only this folder, not its subfolders.
                files = dir.GetFiles(CreateSearchPattern(SqlFileExt));
            }
            
            Exception error = null;
            foreach (FileInfo file in files)
            {
                // ＳＱＬファイルの中で定義されているＳＱＬステートメントを実行
                Exception fileError = RunSqlScriptFile(file);
                // Only the first error is kept. Later files still run, and their errors are
                // dropped.
                if (error == null) { error = fileError; }
                targetIndex++;
                if(SqlImported != null)
                {
                    SqlImported(targetIndex, EventArgs.Empty);
                }
            }
            // Throwing here leaves EndIndex unchanged from its earlier value whenever any file
            // failed.
            if (error != null) { throw error; }
            EndIndex = targetIndex;
            return;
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
            if (disposing && Reader != null)
            {
                Reader.Close();
                Reader = null;
            }
            IsDisposed = true;
        }

        #endregion

        #region PRIVATE メソッド

        /// <summary>
        /// ファイルの検索に使用する文字パターンを、指定した拡張子から作成する
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        private string CreateSearchPattern(string extension)
        {
            if (extension == null) { extension = string.Empty; }
            string value = extension;
            if (value.Length > 0)
            {
                // "sql", ".sql" and "*.sql" all become "*.sql"; an empty extension stays empty and
                // is passed to GetFiles as it is.
                if (value[0] != '.' && value[0] != '*') { value = string.Format(".{0}", value); }
                if (value[0] != '*') { value = string.Format("*{0}", value); }
            }
            return value;
        }

        /// <summary>
        /// データベースのトランザクションの実行を含む、SQLスクリプトファイルを実行する
        /// </summary>
        /// <param name="sqlFile"></param>
        /// <returns></returns>
        private Exception RunSqlScriptFile(FileInfo sqlFile)
        {
            // Each file gets its own connection. The finally block closes it and the using
            // statement disposes it, whether the file succeeds or not.
            Exception returnError = null;
            using (SqlConnection con = new SqlConnection(Connection))
            {
                try
                {
                    // データベースを開く
                    con.Open();
                    // SQLステートメント配列
                    string[] patch = new string[0];
                    // SQLステートメントを読み込む
                    try
                    {
                        // The file is read only after the connection has opened. An unreachable
                        // database is therefore reported as a connection failure, without the file
                        // being read.
                        patch = ReadSqlScriptFile(sqlFile);
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format(ERR_SCRIPT_READ_FAILED_F , ex.Message , ex.GetType().ToString(), sqlFile.FullName);
                        returnError = new DbPatchException(ErrorCode.FileSqlScriptReadFailed, message ,ex);
                    }
                    if (returnError == null)
                    {
                        // SQLステートメントを実行する
                        foreach (string sql in patch)
                        {
                            // Execution stops at the first block that fails. Blocks that ran
                            // before it stay committed, because each block commits its own
                            // transaction.
                            returnError = ExecuteSqlStatement(sql, con);
                            if (returnError != null)
                            {
                                break;
                            }
                        }
                    }
                }               
                catch (Exception e)
                {
                    string message = string.Format(ERR_DATABASE_CONNECT_FAILED_F, e.Message, e.GetType().ToString()); 
                    returnError = new DbPatchException(ErrorCode.ConnectionOpenFailed, message, e);
                }
                finally
                {
                    con.Close();
                }
            }
            return returnError;
        }

        /// <summary>
        /// SQLスクリプトファイルを読み込む
        /// </summary>
        /// <param name="sqlFile"></param>
        /// <returns></returns>
        private string[] ReadSqlScriptFile(FileInfo sqlFile)
        {
            // ＳＱＬスクリプトのデリミタが設定されていない場合、デフォルト値を入れる（フェールセーフ）
            if (SqlDelimiter.Length <= 0) { SqlDelimiter = DbPatchSqlReader.DEFAULT_DELIMITER; }
            // ステートメントを格納するためのリスト
            List<string> list = new List<string>();
            // SQLファイルリーダー
            Reader = new DbPatchSqlReader(SqlDelimiter, IncludeDelimiter);
            //Exception 処理
            Reader.PatchExceptionEvent += new EventHandler<PatchExceptionEventArgs>(Reader_PatchExceptionEvent);
            // リストに格納
            using (Reader)
            {
                // SQLファイルを開く
                Reader.Open(sqlFile.FullName);
                // Reader errors are thrown again by the handler, so a file that cannot be opened or
                // read fails with the script-read error code.
                foreach (string item in Reader)
                {
                    // Empty blocks are skipped. For example, with IncludeDelimiter false, a "GO"
                    // line that directly follows another "GO" line yields "" and is not executed.
                    if (item.Length > 0) { list.Add(item); }
                }
                Reader.Close();
            }
            //Exception 処理
            Reader.PatchExceptionEvent -= new EventHandler<PatchExceptionEventArgs>(Reader_PatchExceptionEvent);

            string[] results = list.ToArray();
            list.Clear();
            list = null;
            return results;
        }

        /// <summary>
        /// データベースに対してトランザクションを行いながらＳＱＬステートメントを実行する
        /// </summary>
        /// <param name="script"></param>
        /// <param name="con"></param>
        private Exception ExecuteSqlStatement(string script, SqlConnection con)
        {
            // A null return means success. Callers test the returned value instead of catching
            // exceptions.
            Exception returnError = null;
            // A null or empty script, or a null connection, is treated as success and nothing is
            // run.
            if ((script == null) || (script.Length <= 0) || (con == null))
            {
                return returnError;
            }
            try
            {
                // トランザクションを開始
                using (SqlTransaction tran = con.BeginTransaction())
                {
                    try
                    {
                        // SQLの実行
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            // SQLコマンドのプロパティ値を設定
                            cmd.Connection = con;
                            cmd.Transaction = tran;
                            cmd.CommandType = System.Data.CommandType.Text;
                            cmd.CommandText = script;

                            // The number of affected rows returned by ExecuteNonQuery is ignored.
                            cmd.ExecuteNonQuery();
                        }
                        returnError = null;
                    }
                    catch (Exception e)
                    {
                        returnError = e;
                    }
                    // Commit is tried only after the statement succeeded. A commit failure then
                    // takes the same rollback path as a failed statement.
                    if (returnError == null)
                    {
                        // トランザクションへのコミット処理
                        try
                        {
                            tran.Commit();
                            returnError = null;
                        }
                        catch (Exception e)
                        {
                            returnError = e;
                        }
                    }
                    if (returnError != null)
                    {
                        // トランザクションのロールバック
                        Exception rollbackError = null;
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception e)
                        {
                            rollbackError = e;
                        }
                        string message = string.Format(ERR_DATABASE_EXECUTE_FAILED_F, returnError.Message, returnError.GetType().ToString());
                        // If the rollback succeeded, the error carries
                        // ErrorCode.SqlStatementImportFailed and the statement error as its inner
                        // exception. Otherwise it carries ErrorCode.TransactionRollbackFailed with
                        // the rollback error as inner, and its message puts the rollback text on
                        // the first line and the statement text on the second.
                        if (rollbackError == null)
                        {
                            returnError = new DbPatchException(ErrorCode.SqlStatementImportFailed, message , returnError);
                        }
                        else
                        {
                            string subMessage = string.Format(ERR_DATABASE_ROLLBACK_FAILED_F, rollbackError.Message, rollbackError.GetType().ToString());
                            message = string.Format("{0}\r\n{1}", subMessage, message);
                            returnError = new DbPatchException(ErrorCode.TransactionRollbackFailed, message , rollbackError);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This is reached when BeginTransaction throws, or when anything else escapes the
                // inner blocks, such as disposing the transaction. Such errors are reported as
                // TransactionBeginFailed.
                string message = string.Format(ERR_DATABASE_TRANSACTION_FAILED_F, e.Message, e.GetType().ToString());
                returnError = new DbPatchException(ErrorCode.TransactionBeginFailed, message , e);
            }
            return returnError;
        }

        /// <summary>
        /// The reader raises this event from inside its own catch blocks. Throwing here makes the
        /// reader's error escape its Open, ReadNextBlock or Close call instead of turning into a
        /// false or null result.
        /// </summary>
        private void Reader_PatchExceptionEvent(object sender, PatchExceptionEventArgs e)
        {
            throw e.Error;
        }
        #endregion

        #region Implement of IDisposable -----------------------------

        /// <summary>
        /// リソースを解放します。
        /// </summary>
        public void Dispose()
        {
            // Dispose is safe to call more than once. Later calls return early because IsDisposed
            // is already set.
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
