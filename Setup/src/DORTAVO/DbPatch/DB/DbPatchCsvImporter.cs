/*
 * Applies table-by-table CSV difference data to a SQL Server database inside a single transaction.
 * Run finds encrypted table schema files one folder below RootFolder and decrypts each with
 * TableSchemaKey. For each table it first deletes, by primary key, the rows listed in the CSV
 * files of the DeleteCsvFolderName subfolder beside the schema file, then inserts the rows of the
 * AddCsvFolderName subfolder, switching to an UPDATE when an insert hits a duplicate key. CSV
 * cells become per-row SqlParameter arrays whose names match the placeholders of the generated
 * statements, and columns flagged as encrypted are wrapped in encryptbykey with the table's
 * symmetric key from KeyList. The first failure stops the loop and rolls all tables back;
 * otherwise everything commits together, and StartIndex, EndIndex and the CsvImported event report
 * progress as one step per schema file and per CSV file.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using DORTAVO.Xml.Serialization;
using DORTAVO.IO;
using DORTAVO.DbPatch.Data;
using DORTAVO.Security.Cryptography;
using DORTAVO.DbPatch.Support;
using DORTAVO.DbPatch.IO;

namespace DORTAVO.DbPatch.DB
{
    /// <summary>
    /// DbPatchCsvImporter - CSV インポート クラス
    /// </summary>
    public class DbPatchCsvImporter
    {
        #region 定数

        /// <summary>エラーメッセージ：テーブル スキーマ ファイル取得が失敗 - ルート フォルダが存在しません</summary>
        protected readonly string ERR_ROOT_FOLDER_NOT_EXIST_F = "テーブル スキーマ ファイル取得が失敗：ルート フォルダが存在しません ({0})";
        /// <summary>エラーメッセージ：テーブル スキーマ ファイル読み込みが失敗</summary>
        protected readonly string ERR_TABLE_SCHEMA_READ_FAILED_F = "テーブル スキーマ ファイル読み込みが失敗：{0} ({1})";
        /// <summary>エラーメッセージ：テーブル スキーマ データが NULL</summary>
        protected readonly string ERR_TABLE_SCHEMA_DATA_NULL_F = "テーブル スキーマ データが NULL です ({0})";
        /// <summary>エラーメッセージ：データベースの接続が失敗</summary>
        protected readonly string ERR_DATABASE_CONNECT_FAILED_F = "データベースの接続が失敗：{0} ({1})";
        /// <summary>エラーメッセージ：データベースのトランザクションが失敗</summary>
        protected readonly string ERR_DATABASE_TRANSACTION_FAILED_F = "データベースのトランザクションが失敗：{0} ({1})";
        /// <summary>エラーメッセージ：データベースの処理が失敗</summary>
        protected readonly string ERR_DATABASE_EXECUTE_FAILED_F = "データベースの処理が失敗：{0} ({1})";
        /// <summary>エラーメッセージ：データベースのロールバックが失敗</summary>
        protected readonly string ERR_DATABASE_ROLLBACK_FAILED_F = "データベースのロールバックが失敗：{0} ({1})";
        /// <summary>エラーメッセージ：データベースの削除用 CSV ファイルのフォルダが見つかりません</summary>
        protected readonly string ERR_DATABASE_DELETE_CSV_FOLDER_NOT_EXIST_F = "データベースの削除用 CSV ファイルのフォルダが見つかりません：{0}";
        /// <summary>エラーメッセージ：データベースの削除用 CSV ファイルの処理が失敗</summary>
        protected readonly string ERR_DATABASE_DELETE_CSV_FAILED_F = "データベースの削除用 CSV ファイルの処理が失敗：{0} ({1})";
        /// <summary>エラーメッセージ：データベースの追加用 CSV ファイルのフォルダが見つかりません</summary>
        protected readonly string ERR_DATABASE_INSERT_CSV_FOLDER_NOT_EXIST_F = "データベースの追加用 CSV ファイルのフォルダが見つかりません：{0}";
        /// <summary>エラーメッセージ：データベースの追加用 CSV ファイルの処理が失敗</summary>
        protected readonly string ERR_DATABASE_INSERT_CSV_FAILED_F = "データベースの追加用 CSV ファイルの処理が失敗：{0} ({1})";
        /// <summary>エラーメッセージ：暗号化列のあるテーブルの暗号化キーが見つかりません</summary>
        protected readonly string ERR_ENCRYPTION_KEY_NOT_FOUND_F = "暗号化列のあるテーブルの暗号化キーが見つかりません：{0}";

        #endregion

        #region インスタンス変数

        /// <summary>
        /// Fixed at CurrentCultureIgnoreCase; the IgnoreCase property only reads it and nothing
        /// here assigns it.
        /// </summary>
        private StringComparison m_ignoreCase = StringComparison.CurrentCultureIgnoreCase;      // IgnoreCase
        private string m_tableSchemaExt = ".bl";                                                                        // TableSchemaExt
        /// <summary>
        /// String handed to TableSchemaCryptoSecurity.Decrypt for every schema file; the
        /// TableSchemaKey setter restores this default when given null.
        /// </summary>
        private string m_tableSchemaKey = "TEST";                                                                       // TableSchemaKey
        private string m_rootFolder = string.Empty;                                                                     // RootFolder
        private string m_connection = string.Empty;                                                                     // Connection
        private string m_deleteCsvFolderName = "Del";                                                                   // DeleteCsvFolderName
        private string m_addCsvFolderName = "Add";                                                                      // AddCsvFolderName
        private string m_csvFileExt = ".csv";                                                                                   // CsvFileExt
        /// <summary>
        /// Keyed by table ID and looked up in Run with TableSchema.TableID; a Dictionary built with
        /// the default comparer, so the lookup is case-sensitive.
        /// </summary>
        private Dictionary<string, DbEncryptionKey> m_keyList = new Dictionary<string, DbEncryptionKey>();      // KeyList
        /// <summary>
        /// Progress range: Run counts upward from StartIndex and writes the final count to EndIndex
        /// only when the whole import succeeds.
        /// </summary>
        private int m_startIndex = 0;                                                                                           // StartIndex
        private int m_endIndex = 0;                                                                                             // EndIndex
        /// <summary>
        /// Holds a reader only while ReadCsvFile is reading one file; it is set back to null
        /// afterwards.
        /// </summary>
        private DbPatchCsvReader m_reader = null;                                                                               // Reader

        #endregion

        #region プロパティ

        /// <summary>IgnoreCase（大文字小文字判別モード）の取得</summary>
        public StringComparison IgnoreCase
        {
            get { return m_ignoreCase; }
        }

        /// <summary>TableSchemaExt（テーブル スキーマ ファイルの拡張子）</summary>
        public string TableSchemaExt
        {
            get { return m_tableSchemaExt; }
            set
            {
                // Only null is replaced by the default; an empty string is stored as is, and
                // CreateSearchPattern then returns an empty pattern for it.
                m_tableSchemaExt = value;

                //テーブル スキーマ ファイルの拡張子がセットされていないと
                //テーブル スキーマ ファイルが検索できないので
                //強制的に既定値をセットする
                if (m_tableSchemaExt == null)
                {
                    m_tableSchemaExt = ".bl";
                    return;
                }
            }
        }

        /// <summary>TableSchemaKey（テーブル スキーマ ファイルのキー文字列）</summary>
        public string TableSchemaKey
        {
            get { return m_tableSchemaKey; }
            set
            {
                m_tableSchemaKey = value;

                //テーブル スキーマ ファイルのキー文字列がセットされていないと
                //テーブル スキーマ ファイルから列情報を取得できないので
                //強制的に既定値をセットする
                if (m_tableSchemaKey == null)
                {
                    m_tableSchemaKey = "TEST";
                    return;
                }
            }
        }

        /// <summary>RootFolder（CSV 一括変更結果ツールから抽出された CSV ファイルが格納されたルート フォルダのフルパス）</summary>
        public string RootFolder
        {
            get { return m_rootFolder; }
            set
            {
                m_rootFolder = value;
                //未セットの場合は、空文字を格納する
                if (m_rootFolder == null)
                {
                    m_rootFolder = string.Empty;
                    return;
                }
            }
        }

        /// <summary>Connection（対象となるデータベースの接続文字列）</summary>
        public string Connection
        {
            get { return m_connection; }
            set
            {
                // An empty connection string is kept; Run's conn.Open then throws
                // InvalidOperationException, which is reported as ConnectionOpenFailed.
                m_connection = value;
                //未セットの場合は、空文字を格納する
                if (m_connection == null)
                {
                    m_connection = string.Empty;
                    return;
                }
            }
        }

        /// <summary>DeleteCsvFolderName（差分データ（旧）を格納したフォルダ名）</summary>
        public string DeleteCsvFolderName
        {
            get { return m_deleteCsvFolderName; }
            set
            {
                m_deleteCsvFolderName = value;

                //削除用 CSV ファイルのフォルダ名がセットされていないと
                //削除用 CSV ファイルが検索できないので
                //強制的に既定値をセットする
                if (m_deleteCsvFolderName == null)
                {
                    m_deleteCsvFolderName = "Del";
                    return;
                }
            }
        }

        /// <summary>AddCsvFolderName（差分データ（新）を格納したフォルダ名）</summary>
        public string AddCsvFolderName
        {
            get { return m_addCsvFolderName; }
            set
            {
                m_addCsvFolderName = value;

                //新規用 CSV ファイルのフォルダ名がセットされていないと
                //新規用 CSV ファイルが検索できないので
                //強制的に既定値をセットする
                if (m_addCsvFolderName == null)
                {
                    m_addCsvFolderName = "Add";
                    return;
                }
            }
        }

        /// <summary>CsvFileExt（CSV ファイルの拡張子）</summary>
        public string CsvFileExt
        {
            get { return m_csvFileExt; }
            set
            {
                m_csvFileExt = value;
                //未セットの場合は、”.csv“ を格納する
                if (m_csvFileExt == null)
                {
                    m_csvFileExt = ".csv";
                    return;
                }
            }
        }

        /// <summary>KeyList（暗号化キー情報の Dictionary リスト）</summary>
        public Dictionary<string, DbEncryptionKey> KeyList
        {
            // Returns the internal dictionary itself, so entries added or removed through the
            // getter are seen by the next Run.
            get { return m_keyList; }
            set
            {
                // The setter never keeps the caller's dictionary: it empties the existing one and
                // stores each value's Copy() result under the same key; null or an empty
                // dictionary leaves the list empty.
                m_keyList.Clear();
                if (value != null && value.Count > 0)
                {
                    foreach (string key in value.Keys)
                    {
                        m_keyList.Add(key, value[key].Copy());
                    }
                }
            }
        }

        /// <summary>StartIndex（プログレスバーの開始値）</summary>
        public int StartIndex
        {
            get { return m_startIndex; }
            // Set before Run; Run starts its progress count from this value.
            set { m_startIndex = value; }
        }

        /// <summary>EndIndex（プログレスバーの終了値）</summary>
        public int EndIndex
        {
            get { return m_endIndex; }
            // Written by Run only after a successful commit; after a failed run it keeps its
            // previous value.
            set { m_endIndex = value; }
        }

        /// <summary>DbPatchCsvReader クラス</summary>
        private DbPatchCsvReader Reader
        {
            get { return m_reader; }
            // Assigned by the using statement in ReadCsvFile and reset to null there once the file
            // is read.
            set { m_reader = value; }
        }

        #endregion

        #region イベント

        /// <summary>CsvImported（CSV ファイルの読み込み後に発生）イベント</summary>
        public event EventHandler CsvImported;

        #endregion

        #region パブリック メソッド

        /// <summary>
        /// DbPatchCsvImporter を実行する
        /// </summary>
        public void Run()
        {
            //開始位置を保存する
            int beginIndex = StartIndex;
            // Filled from the subfolders below; the else branch throws, so past this check the
            // array holds every schema file found.
            FileInfo[] schemaFiles = new FileInfo[0];

            //テーブル スキーマのファイルを検索する
            DirectoryInfo rootFolder = new DirectoryInfo(RootFolder);
            //指定されたフォルダが存在していた場合
            if (rootFolder.Exists)
            {
                // Only the immediate subfolders of RootFolder are searched, one level deep: schema
                // files lying directly in RootFolder or further down are not found. Example:
                // TableSchemaExt "bl" gives the pattern "*.bl".
                string searchPattern = CreateSearchPattern(TableSchemaExt);
                List<FileInfo> schemaFileList = new List<FileInfo>();
                foreach (DirectoryInfo dir in rootFolder.GetDirectories())
                {
                    FileInfo[] fileList = dir.GetFiles(searchPattern);
                    if (fileList.Length > 0)
                    {
                        schemaFileList.AddRange(fileList);
                    }
                }
                schemaFiles = schemaFileList.ToArray();
                schemaFileList.Clear();
                schemaFileList = null;
            }
            //指定されたフォルダが存在しない場合
            else
            {
                //エラーを通知して終了
                string message = string.Format(ERR_ROOT_FOLDER_NOT_EXIST_F, rootFolder.FullName);
                // Thrown before any connection is opened, so the database is not touched.
                throw new DbPatchException(ErrorCode.PatchRootFolderNotExist, message);
            }

            // Holds the failure to report; errors inside the loop are stored here instead of
            // thrown so the transaction can still be rolled back explicitly and the connection
            // closed before Run rethrows at the end.
            DbPatchException importException = null;
            //SqlConnection
            using (SqlConnection conn = new SqlConnection(Connection))
            {
                // The inner try catches every exception from BeginTransaction and the transaction
                // block, so this outer catch reports failures of conn.Open.
                try
                {
                    //コネクションを開く
                    conn.Open();

                    try
                    {
                        //トランザクション開始
                        using (SqlTransaction tran = conn.BeginTransaction())
                        {
                            //抽出されたテーブル スキーマ ファイルを読み込む
                            //ここで共通する列情報の作成も行っている
                            foreach (FileInfo schema in schemaFiles)
                            {
                                TableSchema tableSchemaData = null;
                                try
                                {
                                    tableSchemaData = ReadTableSchemaData(schema, TableSchemaKey);
                                    // One progress step per schema file that was read, before any
                                    // of its CSV files are counted.
                                    beginIndex++;
                                }
                                catch (Exception ex)
                                {
                                    string message = string.Format(ERR_TABLE_SCHEMA_READ_FAILED_F, ex.Message, ex.GetType().ToString());
                                    importException = new DbPatchException(ErrorCode.PatchTableSchemaReadFailed, message, ex);
                                    // break leaves the remaining schema files unprocessed; the
                                    // rollback branch below then also undoes the tables already
                                    // done.
                                    break;
                                }
                                //念のため
                                if (tableSchemaData == null)
                                {
                                    string message = string.Format(ERR_TABLE_SCHEMA_DATA_NULL_F, schema.FullName);
                                    // This throw is not caught by the per-step handlers: it leaves
                                    // the transaction's using block, whose disposal rolls back
                                    // uncommitted work, and is caught below and rewrapped with
                                    // ErrorCode.TransactionBeginFailed.
                                    throw new DbPatchException(ErrorCode.PatchTableSchemaDataNull, message);
                                }

                                //削除用 CSV ファイルが格納されたフォルダを取得する
                                DirectoryInfo delCsvFolder = new DirectoryInfo(Path.Combine(schema.DirectoryName, DeleteCsvFolderName));
                                // The Del folder is handled before the Add folder of the same
                                // table, so a row listed in both is first removed and then
                                // inserted with its new values; a missing folder just skips that
                                // step.
                                if (delCsvFolder.Exists)
                                {
                                    try
                                    {
                                        DeleteDatabaseRecords(tableSchemaData, delCsvFolder, conn, tran, ref beginIndex);
                                    }
                                    catch (Exception ex)
                                    {
                                        string message = string.Format(ERR_DATABASE_DELETE_CSV_FAILED_F, ex.Message, ex.GetType().ToString());
                                        importException = new DbPatchException(ErrorCode.PatchTableSchemaDeleteFailed, message, ex);
                                        break;
                                    }
                                }

                                //新規用 CSV ファイルが格納されたフォルダを取得する
                                DirectoryInfo addCsvFolder = new DirectoryInfo(Path.Combine(schema.DirectoryName, AddCsvFolderName));
                                if (addCsvFolder.Exists)
                                {
                                    // Tables without an entry in KeyList get
                                    // DbEncryptionKey.Empty; InsertDatabaseRecords then decides
                                    // from the key's Name and Password whether encryption
                                    // statements are added or the import stops.
                                    DbEncryptionKey encKey = DbEncryptionKey.Empty;
                                    if (KeyList.ContainsKey(tableSchemaData.TableID))
                                    {
                                        encKey = KeyList[tableSchemaData.TableID].Copy();
                                    }
                                    try
                                    {
                                        // Receives a copy of the stored key, together with the
                                        // shared connection and transaction, and advances
                                        // beginIndex once per CSV file.
                                        InsertDatabaseRecords(tableSchemaData, addCsvFolder, encKey, conn, tran, ref beginIndex);
                                    }
                                    catch (Exception ex)
                                    {
                                        string message = string.Format(ERR_DATABASE_INSERT_CSV_FAILED_F, ex.Message, ex.GetType().ToString());
                                        importException = new DbPatchException(ErrorCode.PatchTableSchemaInsertFailed, message, ex);
                                        break;
                                    }
                                }
                            }
                            //すべての CSV ファイルの読み込みが終了した後にコミットする
                            if (importException == null)
                            {
                                try
                                {
                                    // Reached only when every schema file and its CSV folders were
                                    // processed without error, so all tables change together or
                                    // not at all.
                                    tran.Commit();
                                }
                                catch (Exception ex)
                                {
                                    string message = string.Format(ERR_DATABASE_TRANSACTION_FAILED_F, ex.Message, ex.GetType().ToString());
                                    // A failed commit is reported with its own code,
                                    // TransactionCommitFailed.
                                    importException = new DbPatchException(ErrorCode.TransactionCommitFailed, message, ex);
                                }
                            }
                            //失敗したらロールバックして終了する
                            else
                            {
                                try
                                {
                                    // If the rollback itself fails, its error replaces the stored
                                    // import error.
                                    tran.Rollback();
                                }
                                catch (Exception ex)
                                {
                                    string message = string.Format(ERR_DATABASE_ROLLBACK_FAILED_F, ex.Message, ex.GetType().ToString());
                                    importException = new DbPatchException(ErrorCode.TransactionRollbackFailed, message, ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format(ERR_DATABASE_TRANSACTION_FAILED_F, ex.Message, ex.GetType().ToString());
                        importException = new DbPatchException(ErrorCode.TransactionBeginFailed, message, ex);
                    }
                }
                catch (Exception ex)
                {
                    string message = string.Format(ERR_DATABASE_CONNECT_FAILED_F, ex.Message, ex.GetType().ToString());
                    importException = new DbPatchException(ErrorCode.ConnectionOpenFailed, message, ex);
                }
                finally
                {
                    // Runs on success and on every caught failure, so the connection is closed
                    // before the stored exception is thrown.
                    conn.Close();
                }
            }

            if (importException != null)
            {
                // Thrown only after the connection is closed; EndIndex is left unchanged in this
                // case.
                throw importException;
            }
            // Example: StartIndex 10, a first schema with 2 delete and 1 add CSV file and a second
            // schema with 1 add CSV file gives 10 + 1 + 3 + 1 + 1 = 16.
            EndIndex = beginIndex;
        }

        #endregion

        #region プライベート メソッド

        /// <summary>
        /// 暗号化された <see cref="DORTAVO.Xml.Serialization.TableSchema"/> データを取得する
        /// </summary>
        /// <param name="file">ファイル情報</param>
        /// <param name="key">暗号化キー</param>
        /// <returns><see cref="DORTAVO.Xml.Serialization.TableSchema"/> データ</returns>
        private TableSchema ReadTableSchemaData(FileInfo file, string key)
        {
            TableSchema tableSchema = null;
            // The whole file is copied byte by byte into memory because Decrypt works on a
            // complete byte array.
            byte[] buffer = new byte[] { };
            //ファイルを Stream に読み込む
            using (MemoryStream ms = new MemoryStream())
            {
                using (FileStream fs = file.OpenRead())
                {
                    int reader = -1;
                    while ((reader = fs.ReadByte()) != -1)
                    {
                        byte data = Convert.ToByte(reader);
                        ms.WriteByte(data);
                    }
                    fs.Close();
                }
                buffer = ms.ToArray();
                ms.Close();
            }
            //暗号化されたテーブル スキーマ ファイルを復号する
            byte[] bytes = TableSchemaCryptoSecurity.Decrypt(buffer, key);

            using (MemoryStream ms = new MemoryStream(bytes))
            {
                // Deserialize may yield null; the null check below skips the column pass and Run
                // raises PatchTableSchemaDataNull.
                tableSchema = TableSchema.Deserialize(ms);
                ms.Close();
            }
            //列情報ごとに新しくインスタンスを作成し
            //SQL サーバ用のデータ型をセットして置き換える
            if (tableSchema != null)
            {
                // Each column is replaced by a fresh copy whose m_columntype is the result of
                // SqlSupport.GetSqlColumnType; ReadCsvFile later passes this converted type to
                // ParseSqlType and IsNumericType, while the original column objects keep their old
                // type.
                for (int i = 0; i < tableSchema.ColumnSchemaList.Count; i++)
                {
                    ColumnSchema tmpColumnInfo = CreateColumnSchema(tableSchema.ColumnSchemaList[i]);
                    tmpColumnInfo.m_columntype = SqlSupport.GetSqlColumnType(tableSchema.ColumnSchemaList[i].m_columntype);
                    tableSchema.ColumnSchemaList[i] = tmpColumnInfo;
                }
            }

            return tableSchema;
        }

        /// <summary>
        /// 指定されたテーブルから CSV に格納されたレコードを削除する
        /// </summary>
        /// <param name="schema">テーブル スキーマ</param>
        /// <param name="folder">CSV ファイルが格納されたフォルダ</param>
        /// <param name="conn">SqlConnection</param>
        /// <param name="tran">SqlTransaction</param>
        /// <param name="index">プログレスバーのインデックス</param>
        private void DeleteDatabaseRecords(TableSchema schema, DirectoryInfo folder, SqlConnection conn, SqlTransaction tran, ref int index)
        {
            // Only primary-key columns are read from the CSV and bound, and they form the WHERE
            // clause, so each CSV row removes the row with that key; their m_columnIndex still
            // points at the column's position in the full CSV row.
            ColumnSchema[] columnList = GetWhereColumnsForDelete(schema);
            string delStatement = CreateDeleteScript(schema.TableID, columnList);
            long deletedRec = 0;

            string searchPattern = CreateSearchPattern(CsvFileExt);
            foreach (FileInfo file in folder.GetFiles(searchPattern))
            {
                SqlParameter[][] parameters = ReadCsvFile(file, columnList);
                // One DELETE per CSV row; no update fallback is given for deletes.
                long rec = ExecuteSqlStatement(delStatement, string.Empty, parameters, conn, tran);
                deletedRec += rec;
                // index advances once per CSV file, not per row.
                index++;

                if (CsvImported != null)
                {
                    // The boxed progress value is passed as sender, so handlers read the current
                    // index from sender rather than from EventArgs.
                    CsvImported(index, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// 指定されたテーブルに CSV に格納されたレコードを追加する
        /// </summary>
        /// <param name="schema">テーブル スキーマ</param>
        /// <param name="folder">CSV ファイルが格納されたフォルダ</param>
        /// <param name="key">暗号化キー情報</param>
        /// <param name="conn">SqlConnection</param>
        /// <param name="tran">SqlTransaction</param>
        /// <param name="index">プログレスバーのインデックス</param>
        private void InsertDatabaseRecords(TableSchema schema, DirectoryInfo folder, DbEncryptionKey key, SqlConnection conn, SqlTransaction tran, ref int index)
        {
            // Every column is bound, in schema order, and the INSERT and UPDATE use the same
            // parameter names, so one parameter array per row serves both the insert and its
            // duplicate-key fallback.
            ColumnSchema[] columnList = schema.ColumnSchemaList.ToArray();
            string insStatement = CreateInsertScript(schema.TableID, columnList, key.Name);
            string updStatement = CreateUpdateScript(schema.TableID, columnList, key.Name);
            string insUpdStatement = string.Empty;
            string updUpdStatement = string.Empty;
            // Encryption wrapping needs both name and password; without them encryptbykey would
            // store NULL, so a table with encrypted columns fails instead.
            if (key.Name != string.Empty && key.Password != string.Empty)
            {
                insUpdStatement = AppendEncryptionStatements(insStatement, key.Name, key.Password);
                updUpdStatement = AppendEncryptionStatements(updStatement, key.Name, key.Password);
            }
            else if (Array.Exists(columnList, column => column.m_isEncrypted))
            {
                // Thrown before any CSV file is read; Run catches it, wraps it as an insert
                // failure and rolls back all tables.
                throw new DbPatchException(ErrorCode.PatchTableSchemaInsertFailed, string.Format(ERR_ENCRYPTION_KEY_NOT_FOUND_F, schema.TableID));
            }
            else
            {
                insUpdStatement = insStatement;
                updUpdStatement = updStatement;
            }

            long insertedRec = 0;

            string searchPattern = CreateSearchPattern(CsvFileExt);
            foreach (FileInfo file in folder.GetFiles(searchPattern))
            {
                SqlParameter[][] parameters = ReadCsvFile(file, columnList);
                // Each row is inserted; a row whose key already exists is updated instead by
                // ExecuteSqlStatement.
                long rec = ExecuteSqlStatement(insUpdStatement, updUpdStatement, parameters, conn, tran);
                insertedRec += rec;
                index++;

                // Same progress rule as for deletes: one step per CSV file.
                if (CsvImported != null)
                {
                    CsvImported(index, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// 指定された CSV ファイルを読み込む
        /// </summary>
        /// <param name="csvFile">CSV ファイル</param>
        /// <param name="columnList">列情報リスト</param>
        /// <returns>レコードおよびクエリ パラメータのリスト</returns>
        private SqlParameter[][] ReadCsvFile(FileInfo csvFile, ColumnSchema[] columnList)
        {
            //レコード バッファ
            List<SqlParameter[]> recordBuffer = new List<SqlParameter[]>();
            //クエリ パラメータ バッファ
            List<SqlParameter> paramBuffer;

            string paramName;
            SqlDbType paramType;

            //CSV ファイルを開く
            using (Reader = new DbPatchCsvReader())
            {
                // Files are decoded with Encoding.Default, the platform's default code page, not
                // with a detected encoding.
                Reader.Open(csvFile.FullName, Encoding.Default);
                paramBuffer = new List<SqlParameter>(columnList.Length);
                // Each iteration yields one CSV record as an array of field strings; every record
                // must have at least m_columnIndex + 1 fields for each bound column.
                foreach (string[] record in Reader)
                {
                    foreach (ColumnSchema column in columnList)
                    {
                        //クエリ パラメータ作成
                        paramName = string.Format("@{0}", SqlSupport.DiscardBrackets(column.m_columnID));
                        paramType = SqlSupport.ParseSqlType(column.m_columntype);

                        SqlParameter param = new SqlParameter(paramName, paramType);
                        if (paramType == SqlDbType.UniqueIdentifier)
                        {
                            // The Guid constructor throws FormatException on an empty or malformed
                            // cell, which ends the file, the table and the whole import.
                            param.Value = new Guid(record[column.m_columnIndex]);
                        }
                        else
                        {
                            // Other types are passed as strings and converted by SQL Server; a
                            // blank cell of a numeric or date column becomes DBNull.
                            param.Value = record[column.m_columnIndex].Length == 0 && SqlSupport.IsNumericType(column.m_columntype) ? (object)DBNull.Value : record[column.m_columnIndex];
                        }

                        // Every record gets new SqlParameter objects, so no parameter is shared
                        // between rows.
                        paramBuffer.Add(param);

                        param = null;
                    }
                    // ToArray copies the buffer before Clear, so each row keeps its own array; for
                    // example 3 columns and 2 records give 2 arrays of 3 parameters.
                    recordBuffer.Add(paramBuffer.ToArray());
                    paramBuffer.Clear();
                }

                paramBuffer = null;

                Reader.Close();
            }
            Reader = null;

            //List をクエリ パラメータ用の配列に変換
            SqlParameter[][] parameters = recordBuffer.ToArray();
            recordBuffer.Clear();
            recordBuffer = null;

            return parameters;
        }

        /// <summary>
        /// Sql ステートメントを実行する
        /// </summary>
        /// <param name="commandStatement">SQL ステートメント</param>
        /// <param name="updateCommandStatement">コード重複時の更新用 SQL ステートメント</param>
        /// <param name="recordList">クエリパラメータ</param>
        /// <param name="conn">SqlConnection</param>
        /// <param name="tran">SqlTransaction</param>
        /// <exception cref="DbPatchException"></exception>
        /// <returns>処理されたレコード件数</returns>
        private long ExecuteSqlStatement(string commandStatement, string updateCommandStatement, SqlParameter[][] recordList, SqlConnection conn, SqlTransaction tran)
        {
            //実行レコード件数
            long recResult = 0;

            DbPatchException dbException = null;
            try
            {
                // One command with a fixed INSERT or DELETE text is reused for all records; only
                // its parameters change per row.
                using (SqlCommand cmd = new SqlCommand())
                {
                    //コネクションの指定
                    cmd.Connection = conn;
                    //トランザクションの指定
                    cmd.Transaction = tran;
                    //SQLの実行（テキスト）
                    cmd.CommandType = CommandType.Text;
                    //新規追加
                    cmd.CommandText = commandStatement;

                    //すべてのクエリパラメータで実行
                    for (int i = 0; i < recordList.Length; i++)
                    {
                        int rec = 0;
                        // Binds this record's parameters; they are cleared again after execution
                        // so the next record can add parameters with the same names.
                        cmd.Parameters.AddRange(recordList[i]);
                        try
                        {
                            //新規追加実行
                            rec = cmd.ExecuteNonQuery();
                        }
                        catch (SqlException ex)
                        {
                            //ユニーク制約違反時は更新を行う
                            if (ex.Number == 2627)
                            {
                                using (SqlCommand cmdForUpdate = new SqlCommand())
                                {
                                    // The parameters must be removed from the first command before
                                    // being added to the second, because a SqlParameter can belong
                                    // to only one parameter collection at a time.
                                    cmd.Parameters.Clear();
                                    cmdForUpdate.Connection = conn;
                                    cmdForUpdate.Transaction = tran;
                                    cmdForUpdate.CommandType = CommandType.Text;
                                    cmdForUpdate.CommandText = updateCommandStatement;
                                    cmdForUpdate.Parameters.AddRange(recordList[i]);
                                    //更新処理を行う
                                    rec = cmdForUpdate.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // Any other SQL error leaves the loop and is wrapped by the catch
                                // below.
                                throw ex;
                            }
                        }
                        //実行レコード件数
                        recResult += Convert.ToInt64(rec);

                        //クエリパラメータの要素の解放
                        cmd.Parameters.Clear();
                    }
                }
                //正常終了
                dbException = null;
            }
            catch (Exception ex)
            {
                string message = string.Format(ERR_DATABASE_EXECUTE_FAILED_F, ex.Message, ex.GetType().ToString());
                // The error is wrapped here and again below, so the thrown DbPatchException's
                // inner exception is a DbPatchException that holds the original error.
                dbException = new DbPatchException(ErrorCode.SqlStatementImportFailed, message, ex);
            }

            //例外が発生した場合は投げる
            if (dbException != null)
            {
                string message = string.Format(ERR_DATABASE_EXECUTE_FAILED_F, dbException.Message, dbException.GetType().ToString());
                throw new DbPatchException(ErrorCode.SqlStatementImportFailed, message, dbException);
            }
            else
            {
                return recResult;
            }
        }

        /// <summary>
        /// 検索パターンを取得する
        /// </summary>
        /// <param name="extension">拡張子</param>
        /// <returns>検索パターン</returns>
        private string CreateSearchPattern(string extension)
        {
            // Examples: "csv" becomes ".csv" and then "*.csv"; ".csv" becomes "*.csv"; "*.csv" and
            // "*" stay unchanged; null and "" give "".
            if (extension == null) extension = string.Empty;
            string searchPattern = extension;
            if (searchPattern.Length > 0)
            {
                //ドットで始まっていない場合は
                //ドットを付け足す
                if (searchPattern[0] != '.' && searchPattern[0] != '*')
                {
                    searchPattern = string.Format(".{0}", searchPattern);
                }
                //アスタリスクで始まっていない場合は
                //アスタリスクを付け足す
                if (searchPattern[0] != '*')
                {
                    searchPattern = string.Format("*{0}", searchPattern);
                }
            }
            return searchPattern;
        }

        /// <summary>
        /// ColumnSchema の新しいインスタンスを作成する
        /// </summary>
        /// <param name="column">ColumnSchema</param>
        /// <returns>ColumnSchema インスタンス</returns>
        private ColumnSchema CreateColumnSchema(ColumnSchema column)
        {
            // Copies all six fields into a new instance, so later changes to the copy, such as the
            // type conversion in ReadTableSchemaData, do not touch the source column.
            return new ColumnSchema()
            {
                m_columnID = column.m_columnID,
                m_columnIndex = column.m_columnIndex,
                m_columnName = column.m_columnName,
                m_columntype = column.m_columntype,
                m_isEncrypted = column.m_isEncrypted,
                m_isPrimaryKey = column.m_isPrimaryKey
            };
        }

        /// <summary>
        /// Delete（削除）文に追加する WHERE 句用のリストを取得する
        /// </summary>
        /// <param name="schema">テーブル情報</param>
        /// <returns>Delete（削除）文に追加する WHERE 句用のリスト</returns>
        private ColumnSchema[] GetWhereColumnsForDelete(TableSchema schema)
        {
            //主キーだけ取り出す
            List<ColumnSchema> columns = new List<ColumnSchema>();
            // Keeps the schema's column order and returns copies of the key columns; a table
            // without key columns gives an empty array.
            foreach (ColumnSchema column in schema.ColumnSchemaList)
            {
                if (column.m_isPrimaryKey)
                {
                    columns.Add(CreateColumnSchema(column));
                }
            }
            ColumnSchema[] columnList = columns.ToArray();
            columns.Clear();
            columns = null;

            return columnList;
        }

        /// <summary>
        /// DELETE SQL 文を取得する
        /// </summary>
        /// <remarks>ex) DELETE FROM TEST WHERE (col_a=@col_a) AND (col_b=@col_b) AND (col_c=@col_c);</remarks>
        /// <param name="tableName">テーブル名</param>
        /// <param name="columnList">列情報リスト</param>
        /// <returns>DELETE SQL 文</returns>
        private string CreateDeleteScript(string tableName, ColumnSchema[] columnList)
        {
            StringBuilder columnSources = new StringBuilder();

            //指定された列情報から WHERE 句用の文字列を作成
            foreach (ColumnSchema column in columnList)
            {
                if (columnSources.Length > 0)
                {
                    columnSources.Append(" AND ");
                }

                // Each key column adds one parenthesised "column = @parameter" term, joined with
                // AND; the column goes through AppendBrackets and the parameter name through
                // DiscardBrackets, as in ReadCsvFile.
                columnSources.AppendFormat("({0}=@{1})", SqlSupport.AppendBrackets(column.m_columnID), SqlSupport.DiscardBrackets(column.m_columnID));
            }

            //文字列のフォーマット
            string script = string.Format("DELETE FROM {0} WHERE {1};", SqlSupport.AppendBrackets(tableName), columnSources.ToString());

            columnSources.Remove(0, columnSources.Length);
            columnSources = null;

            return script;
        }

        /// <summary>
        /// INSERT SQL 文を取得する
        /// </summary>
        /// <remarks>ex) INSERT INTO TEST (col_a,col_b,col_c) VALUES (@col_a,encryptbykey(key_guid('parent_key'),@col_b),@col_c);</remarks>
        /// <param name="tableName">テーブル名</param>
        /// <param name="columnList">列情報リスト</param>
        /// <param name="tableEncryptKey">対象テーブルの暗号化キー名</param>
        /// <returns>INSERT SQL 文</returns>
        private string CreateInsertScript(string tableName, ColumnSchema[] columnList, string tableEncryptKey)
        {
            StringBuilder columnSources = new StringBuilder();
            StringBuilder valueSources = new StringBuilder();

            //指定された列情報から列用とパラメータ用の文字列を作成
            foreach (ColumnSchema column in columnList)
            {
                if (columnSources.Length > 0)
                {
                    columnSources.Append(",");
                }
                // Column names and value expressions are appended in the same loop, so the Nth
                // column always lines up with the Nth value.
                columnSources.Append(SqlSupport.AppendBrackets(column.m_columnID));

                if (valueSources.Length > 0)
                {
                    valueSources.Append(",");
                }
                //暗号化設定のされている列の場合は暗号化用の文字列に変換する
                if (column.m_isEncrypted)
                {
                    // The key name sits inside a quoted SQL literal here, so it is escaped by
                    // doubling single quotes.
                    valueSources.AppendFormat("encryptbykey(key_guid('{0}'), @{1})", EscapeSqlLiteral(tableEncryptKey), SqlSupport.DiscardBrackets(column.m_columnID));
                }
                else
                {
                    valueSources.AppendFormat("@{0}", SqlSupport.DiscardBrackets(column.m_columnID));
                }
            }

            //文字列のフォーマット
            string script = string.Format("INSERT INTO {0} ({1}) VALUES ({2});", SqlSupport.AppendBrackets(tableName), columnSources.ToString(), valueSources.ToString());

            columnSources.Remove(0, columnSources.Length);
            columnSources = null;
            valueSources.Remove(0, valueSources.Length);
            valueSources = null;

            return script;
        }

        /// <summary>
        /// UPDATE SQL 文を取得する
        /// </summary>
        /// <remarks>ex) UPDATE TEST SET [col_a]=@col_a,[col_b]=encryptbykey(key_guid('key'), @col_b) WHERE [col_a]=@col_a;</remarks>
        /// <param name="tableName">テーブル名</param>
        /// <param name="columnList">列情報リスト</param>
        /// <param name="tableEncryptKey">対象テーブルの暗号化キー名</param>
        /// <returns>UPDATE SQL 文</returns>
        private string CreateUpdateScript(string tableName, ColumnSchema[] columnList, string tableEncryptKey)
        {
            StringBuilder columnSources = new StringBuilder();
            StringBuilder whereSources = new StringBuilder();

            //指定された列情報から列用とパラメータ用の文字列を作成
            foreach (ColumnSchema column in columnList)
            {
                //主キーの場合は WHERE 句用の文字列に追加
                if (column.m_isPrimaryKey)
                {
                    if (whereSources.Length > 0)
                    {
                        whereSources.Append(" AND ");
                    }
                    whereSources.Append(SqlSupport.AppendBrackets(column.m_columnID));
                    whereSources.Append("=");
                    //暗号化設定のされている列の場合は暗号化用の文字列に変換する
                    if (column.m_isEncrypted)
                    {
                        // Encrypted key columns are compared with the output of encryptbykey for
                        // the row's value, using the same key name as the INSERT.
                        whereSources.AppendFormat("encryptbykey(key_guid('{0}'), @{1})", EscapeSqlLiteral(tableEncryptKey), SqlSupport.DiscardBrackets(column.m_columnID));
                    }
                    else
                    {
                        whereSources.AppendFormat("@{0}", SqlSupport.DiscardBrackets(column.m_columnID));
                    }
                }
                else
                {
                    // Non-key columns are joined with commas; encrypted ones are re-encrypted with
                    // the table's key just like in the INSERT.
                    if (columnSources.Length > 0)
                    {
                        columnSources.Append(",");
                    }
                    columnSources.Append(SqlSupport.AppendBrackets(column.m_columnID));
                    columnSources.Append("=");
                    //暗号化設定のされている列の場合は暗号化用の文字列に変換する
                    if (column.m_isEncrypted)
                    {
                        columnSources.AppendFormat("encryptbykey(key_guid('{0}'), @{1})", EscapeSqlLiteral(tableEncryptKey), SqlSupport.DiscardBrackets(column.m_columnID));
                    }
                    else
                    {
                        columnSources.AppendFormat("@{0}", SqlSupport.DiscardBrackets(column.m_columnID));
                    }
                }
            }

            //主キーだけのテーブルは、主キー列を自身の値のままにする
            if (columnSources.Length == 0 && columnList.Length > 0)
            {
                // Reached only when every column is a key column, so columnList[0] is a key
                // column; setting it to itself keeps the SET clause non-empty.
                columnSources.AppendFormat("{0}={0}", SqlSupport.AppendBrackets(columnList[0].m_columnID));
            }

            //文字列のフォーマット
            string script = string.Format("UPDATE {0} SET {1} WHERE {2};", SqlSupport.AppendBrackets(tableName), columnSources.ToString(), whereSources.ToString());

            columnSources.Remove(0, columnSources.Length);
            columnSources = null;
            whereSources.Remove(0, whereSources.Length);
            whereSources = null;

            return script;
        }

        /// <summary>
        /// 暗号化解除用のステートメントを SQL 文に追加する
        /// </summary>
        /// <param name="statement">SQL 文</param>
        /// <param name="key">暗号化キー</param>
        /// <param name="password">キーのパスワード</param>
        /// <returns>暗号化解除用のステートメントが追加された SQL 文</returns>
        private string AppendEncryptionStatements(string statement, string key, string password)
        {
            StringBuilder statementBuffer = new StringBuilder();

            //SQL 文の前後にキーを開くステートメントと
            //閉じるステートメントを追加する
            statementBuffer.AppendFormat("OPEN SYMMETRIC KEY {0} decryption BY password='{1}';\r\n", key, EscapeSqlLiteral(password));
            // The OPEN, the statement and the CLOSE form one command text, so the symmetric key is
            // opened and closed again for every executed row.
            statementBuffer.Append(statement);
            statementBuffer.Append("\r\n");
            statementBuffer.AppendFormat("CLOSE SYMMETRIC KEY {0};", key);
            string result = statementBuffer.ToString();

            statementBuffer.Remove(0, statementBuffer.Length);
            statementBuffer = null;

            return result;
        }

        /// <summary>
        /// SQL の文字列リテラル用に単一引用符をエスケープする
        /// </summary>
        /// <param name="value">文字列</param>
        /// <returns>エスケープされた文字列</returns>
        private static string EscapeSqlLiteral(string value)
        {
            // null is returned unchanged; otherwise each single quote is doubled, so a'b becomes
            // a''b.
            return value == null ? value : value.Replace("'", "''");
        }
        #endregion
    }
}
