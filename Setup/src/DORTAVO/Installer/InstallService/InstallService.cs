/*
 * Runs a patch install described by an XML header stored next to the executing assembly. It backs
 * up files that will be replaced, copies new files from a package folder into the product's
 * installed folder, and writes registry values. It also runs programs, starts or stops a Windows
 * service, and applies local database scripts and CSV data. Nearly all file system, registry and
 * service work goes through the remote service from ServiceFactory. The constructor loads the
 * header and resolves the source, target and temp roots. The isSuccess flag is shared state: a
 * failing step clears it, and most public steps then do nothing. MoveOldVersionFiles must run
 * before Install, because it creates the backup folder that rollback and cleanup read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using DORTAVO.Common;
using DORTAVO.Data;
using DORTAVO.Installer.Remoting;

namespace DORTAVO.Installer.InstallService
{
    /// <summary>
    /// One instance handles one package run. The header and roots are built once in the
    /// constructor, and isSuccess is never set back to true, so running again after a failure needs
    /// a new instance.
    /// </summary>
    public class InstallService
    {
        /// <summary>
        /// Header read from the XML file. It is assigned only when deserialization succeeds. When
        /// the file is missing or broken, isSuccess is false and the guarded steps never read it.
        /// </summary>
        private InstallHeader installer;
        /// <summary>
        /// Shared success gate. Only the constructor sets it true, and any failing step sets it
        /// false.
        /// </summary>
        private bool isSuccess;
        /// <summary>
        /// Package folder that holds the new files: the parent of the executable's folder joined
        /// with the header's RootFolderName. File paths are appended to it without a separator, so
        /// each TargetFilePath must carry its own leading one.
        /// </summary>
        private string SourceRoot;
        /// <summary>
        /// Installed product folder, read from the registry through the remote service. It is an
        /// empty string when the lookup fails.
        /// </summary>
        private string TargetRoot;
        /// <summary>
        /// Parent of the per-run backup folders, under the current directory. RemoveAllTempFolder
        /// deletes every subfolder found here.
        /// </summary>
        private string TempRoot;
        /// <summary>
        /// Backup folder for this run, a GUID-named child of TempRoot. Only MoveOldVersionFiles
        /// sets it, so rollback and the database error cleanup use whatever it holds at that
        /// moment.
        /// </summary>
        private string TempFolderPath;

        /// <summary>
        /// In most raises the sender is a boxed int progress value, not the object that raised it.
        /// The importer handlers pass the importer's own sender instead. Several raises have no
        /// null check, so a handler should be attached before any step runs.
        /// </summary>
        public event EventHandler UpdateArrived;
        public event EventHandler RollbackStarted;
        public event EventHandler RollbackArrived;

        #region Property

        public bool IsSuccess
        {
            get { return isSuccess; }
        }

        public InstallHeader Installer
        {
            get { return this.installer; }
        }

        /// <summary>
        /// Matches the number of UpdateArrived raises in AutoRun, which counts only E and S
        /// entries. For example, entries E, U, S, D give 2.
        /// </summary>
        public int JobAutoRunCount
        {
            get
            {
                int count = 0;
                foreach (FileSource file in installer.InstallSource.FileSource)
                {
                    if (file.FileAction == "E" || file.FileAction == "S")
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// DoCopy and MoveOldVersionFiles report progress values 0 through Length-1, so this is the
        /// last value they send. For 5 entries they send 0..4, and this returns 4.
        /// RollbackTempFiles counts down from this value.
        /// </summary>
        public int JobInstallCount
        {
            get { return installer.InstallSource.FileSource.Length-1; }
        }

        /// <summary>
        /// UpdateRegistry reports 0..n-1 and InstallRegistry then reports this value as the final
        /// step. For 3 registry entries the sequence is 0, 1, 2, 3. When RegistrySource is null it
        /// returns 1, so the single final report still has a total.
        /// </summary>
        public int JobRegistryCount
        {
            get
            {
                if (installer.InstallSource.RegistrySource != null)
                {
                    return installer.InstallSource.RegistrySource.Length;
                }
                else
                {
                    return 1;
                }
            }
        }
        /// <summary>
        /// Counts D entries. InstallLocalDatabase uses a count of zero to skip all database work.
        /// </summary>
        public int JobLocalDBCount
        {
            get
            {
                int count = 0;
                foreach (FileSource file in installer.InstallSource.FileSource)
                {
                    if (file.FileAction == "D")
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        #endregion

        /// <summary>
        /// Each step runs only while isSuccess holds, so a missing or broken header skips
        /// SetRootPath, which would otherwise read installer.
        /// </summary>
        public InstallService()
        {
            isSuccess = true;
            if (isSuccess) { CreateInstallerObject(); }
            if (isSuccess) { SetRootPath(); }
        }

        /// <summary>
        /// Looks for the header file in the folder of the executing assembly, not the current
        /// directory. Both the parse-failure path and the not-found path end with isSuccess false.
        /// </summary>
        private void CreateInstallerObject()
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            if (File.Exists(System.IO.Path.GetDirectoryName(assem.Location) + "\\" + Msg.Object_XmlFileName))
            {
                try
                {
                    // On an exception the field keeps its previous value, so the catch below sees
                    // whatever installer held before this call.
                    installer = InstallHeader.Deserialize(System.IO.Path.GetDirectoryName(assem.Location) + "\\" + Msg.Object_XmlFileName);
                }
                catch
                {
                    if (installer != null)
                    {
                        if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(System.IO.Path.GetDirectoryName(assem.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_Broken, Msg.Caption_Error); }
                        try
                        {
                            ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_XML_BROKEN, System.IO.Path.GetDirectoryName(assem.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_Broken, installer.PackageCode, true);
                        }
                        catch
                        {
                            if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        }
                    }
                    this.isSuccess = false;
                }
            }
            else
            {
                if (installer != null)
                {
                    if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(System.IO.Path.GetDirectoryName(assem.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_NotFound, Msg.Caption_Error); }
                    try
                    {
                        ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_XML_NOT_FOUND, System.IO.Path.GetDirectoryName(assem.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_NotFound, installer.PackageCode, true);
                    }
                    catch
                    {
                        if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                }
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Example: if the executable is at C:\Pkg\Setup\setup.exe, SourceRoot becomes C:\Pkg plus
        /// a separator plus RootFolderName. TempRoot follows Environment.CurrentDirectory, which
        /// can differ from the executable's folder.
        /// </summary>
        private void SetRootPath()
        {
            SourceRoot = Directory.GetParent(Path.GetDirectoryName(Application.ExecutablePath)).FullName + "\\" + installer.RootFolderName;
            TargetRoot = GetProductRootPath();
            TempRoot = Environment.CurrentDirectory+"\\" + Msg.Object_TempFolderName;
        }

        /// <summary>
        /// Reads the product's install path under the SOFTWARE key for RegistryRoot. An empty
        /// result or a remoting exception clears isSuccess, and the method still returns a string
        /// (empty) so SetRootPath can finish.
        /// </summary>
        private string GetProductRootPath()
        {
            try
            {
                string productRootPath = ServiceFactory.GetInstance().GetRemoteService().GetProductRootPath("SOFTWARE\\\\" + installer.RegistryRoot);
                // An empty path means the product is not installed. The error is shown in UI mode
                // and logged remotely, but the empty value is still returned.
                if (productRootPath == string.Empty)
                {
                    if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Registry_ProductNotFound, Msg.Caption_Error); }
                    // This log call sits inside the try, so if it throws, the catch below also
                    // shows the no-remote message.
                    ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_REGISTRY_NOT_FOUND, Msg.Message_Registry_ProductNotFound, installer.PackageCode, true);
                    this.isSuccess = false;
                }
                return productRootPath;
            }
            catch
            {
                if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                this.isSuccess = false;
                return String.Empty;
            }
        }

        /// <summary>
        /// Runs every E entry as a local process and hands every S entry to the remote service, in
        /// header order. The shared counter gives progress values 1..JobAutoRunCount.
        /// </summary>
        public void AutoRun()
        {
            if (isSuccess)
            {
                int count = 0;
                foreach (FileSource file in installer.InstallSource.FileSource)
                {
                    if (file.FileAction == "E")
                    {
                        count++;
                        // ExecuteProgram waits for the process to exit, so E entries run one after
                        // another, and the next entry starts only when the previous program has
                        // closed.
                        ExecuteProgram(SourceRoot + file.TargetFilePath);
                        UpdateArrived(count, EventArgs.Empty);
                    }
                    else if (file.FileAction == "S")
                    {
                        count++;
                        // An exception from the remote call is not caught here and leaves AutoRun
                        // at once. Later entries are skipped and isSuccess is left unchanged.
                        ServiceFactory.GetInstance().GetRemoteService().RunProcessAsService(SourceRoot + file.TargetFilePath);
                        UpdateArrived(count, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// A missing file is skipped without any report, and any exception while starting or
        /// waiting is dropped, so the caller always moves on to the next entry.
        /// </summary>
        private void ExecuteProgram(string sourceFullPath)
        {
            if (File.Exists(sourceFullPath))
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    // The working directory is set to the program's own folder so that relative
                    // paths inside it resolve beside the executable.
                    psi.WorkingDirectory = Path.GetDirectoryName(sourceFullPath) + Path.DirectorySeparatorChar;
                    psi.FileName = sourceFullPath;
                    using Process ps = new Process();
                    ps.StartInfo = psi;
                    ps.Start();
                    ps.WaitForExit();
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// Applies database changes in three stages: InitialScript SQL, CSV data from SourceRoot,
        /// then EndScript SQL. Each stage runs only while no fatal error is recorded in err. The
        /// index is carried from each importer's EndIndex into the next StartIndex, so progress
        /// numbers keep rising across stages.
        /// </summary>
        public void InstallLocalDatabase()
        {
            if (this.isSuccess == false)
            {
                return;
            }
            if (this.JobLocalDBCount == 0)
            {
                return;
            }

            int index = 0;
            DORTAVO.DbPatch.Data.ErrorData err = new DbPatch.Data.ErrorData();
            string connection = string.Empty;
            // Maps a table name to its decrypted encryption key and password for the CSV importer.
            // Add throws on a duplicate table name, and that exception lands in the PMC catch
            // below as a fatal error.
            Dictionary<string,DbPatch.Data.DbEncryptionKey> keyList = new Dictionary<string,DbPatch.Data.DbEncryptionKey>();

            try
            {
                Hashtable result = GetPmcDataByRemoting(installer);
                string password = string.Empty;
                // Returns null with an empty password when no token matches ServiceCode. In that
                // case connection stays empty and keyList stays empty, and the stages below still
                // run with them.
                LocalConnectionInfo cnn = GetLocalConnectionInfo(result, installer.ServiceCode, out password);

                if (cnn != null)
                {
                    // The admin connection text is preferred when present; otherwise the ordinary
                    // ConnectionText is decrypted. Both use the password built from the access
                    // token.
                    if (cnn.AdminConnectionText != null && cnn.AdminConnectionText != string.Empty)
                    {
                        connection = DbPatch.Support.LocalCryptoSecurity.Decrypt(cnn.AdminConnectionText, password);
                    }
                    else
                    {
                        connection = DbPatch.Support.LocalCryptoSecurity.Decrypt(cnn.ConnectionText, password);
                    }

                    foreach (LocalDBEncryptionInfo info in cnn.DBEncryptionInfo)
                    {
                        string key = DbPatch.Support.LocalCryptoSecurity.Decrypt(info.KeyName, password);
                        string pwd = DbPatch.Support.LocalCryptoSecurity.Decrypt(info.KeyPWD, password);
                        keyList.Add(info.TableName, new DbPatch.Data.DbEncryptionKey(key, pwd));
                    }
                }
            }
            catch (Exception ex1)
            {
                err.AppendToFatal("PMC からリモーティングでデータ取得が失敗 ({0})", ex1.Message);
                err.AppendToFatal(ex1.GetType(), "InstallLocalDatabase()");
                // This error code has no case in GetErrorCode, so it is logged as
                // InstallErrorCode.UNKNOWN.
                err.Code = DbPatch.Data.ErrorCode.PatchPmcDataGetFailed;
                err.HadFatalError = true;
            }

            // 初期化スクリプト処理
            if (err.HadFatalError == false)
            {
                // The folder is optional. If InitialScript does not exist, the stage is skipped
                // and index stays at 0 for the CSV stage.
                string folder = Path.Combine(this.SourceRoot, "InitialScript");
                if(Directory.Exists(folder))
                {
                    try
                    {
                        DbPatch.DB.DbPatchSqlImporter ps = new DbPatch.DB.DbPatchSqlImporter();
                        ps.SqlImported += new EventHandler(patch_SqlImported);
                        ps.Connection = connection;
                        ps.RootFolder = folder;
                        ps.StartIndex = index;
                        ps.Run();

                        // EndIndex becomes the CSV stage's start so its progress follows on from
                        // the scripts.
                        index = ps.EndIndex;
                    }
                    catch (DbPatch.Support.DbPatchException ex)
                    {
                        // DbPatchException carries its own ErrorCode, which GetErrorCode later
                        // maps to an installer code. Any other exception is recorded as Unknown.
                        err.AppendToFatal("インストーラの処理が失敗 ({0})", ex.Message);
                        err.AppendToFatal(ex.GetType(), "InstallLocalDatabase()");
                        err.Code = ex.ErrorCode;
                        err.HadFatalError = true;
                    }
                    catch (Exception ex)
                    {
                        err.AppendToFatal("インストーラの処理が失敗 ({0})", ex.Message);
                        err.AppendToFatal(ex.GetType(), "InstallLocalDatabase()");
                        err.Code = DbPatch.Data.ErrorCode.Unknown;
                        err.HadFatalError = true;
                    }
                }
            }

            // CSVデータ処理
            if (err.HadFatalError == false)
            {
                try
                {
                    DbPatch.DB.DbPatchCsvImporter pc = new DbPatch.DB.DbPatchCsvImporter();
                    // The CSV importer is pointed at the whole SourceRoot, not a subfolder, and
                    // uses this key string to find its table schema.
                    pc.TableSchemaKey = "DBパッチ用テーブルスキーマ";
                    pc.RootFolder = this.SourceRoot;
                    pc.Connection = connection;
                    pc.KeyList = keyList;
                    pc.StartIndex = index;
                    pc.CsvImported += new EventHandler(patch_CsvImported);
                    pc.Run();

                    index = pc.EndIndex;
                }
                catch (DbPatch.Support.DbPatchException ex)
                {
                    err.AppendToFatal("インストーラの処理が失敗 ({0})", ex.Message);
                    err.AppendToFatal(ex.GetType(), "InstallLocalDatabase()");
                    err.Code = ex.ErrorCode;
                    err.HadFatalError = true;
                }
                catch (Exception ex)
                {
                    err.AppendToFatal("インストーラの処理が失敗 ({0})", ex.Message);
                    err.AppendToFatal(ex.GetType(), "InstallLocalDatabase()");
                    err.Code = DbPatch.Data.ErrorCode.Unknown;
                    err.HadFatalError = true;
                }
            }

            // 終了スクリプト処理
            if (err.HadFatalError == false)
            {
                // The EndIndex of this last stage is not read, because nothing follows it.
                string folder = Path.Combine(this.SourceRoot, "EndScript");
                if (Directory.Exists(folder))
                {
                    try
                    {
                        DbPatch.DB.DbPatchSqlImporter ps = new DbPatch.DB.DbPatchSqlImporter();
                        ps.Connection = connection;
                        ps.RootFolder = folder;
                        ps.StartIndex = index;
                        ps.SqlImported += new EventHandler(patch_SqlImported);
                        ps.Run();
                    }
                    catch (DbPatch.Support.DbPatchException ex)
                    {
                        err.AppendToFatal("インストーラの処理が失敗 ({0})", ex.Message);
                        err.AppendToFatal(ex.GetType(), "InstallLocalDatabase()");
                        err.Code = ex.ErrorCode;
                        err.HadFatalError = true;
                    }
                    catch (Exception ex)
                    {
                        err.AppendToFatal("インストーラの処理が失敗 ({0})", ex.Message);
                        err.AppendToFatal(ex.GetType(), "InstallLocalDatabase()");
                        err.Code = DbPatch.Data.ErrorCode.Unknown;
                        err.HadFatalError = true;
                    }
                }
            }

            // Computed before the branches, so both the fatal and the non-fatal log use the same
            // mapped code. When no error was recorded, the value is unused.
            int ecode = this.GetErrorCode(err.Code);

            // A fatal error logs FatalMessage, while non-fatal errors recorded by the importers
            // log ErrorMessage. Both delete the backup folder and clear isSuccess.
            if (err.HadFatalError)
            {
                if (installer.TargetType == InstallTargetType.UI)
                {
                    MessageBox.Show(Msg.Message_Install_ErrorOnLocalDBUpdate,
                        Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                try
                {
                    ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, ecode, err.FatalMessage, installer.PackageCode, true);
                    // TempFolderPath is set only by MoveOldVersionFiles. If that has not run, the
                    // call receives null and any exception falls into the catch below.
                    ServiceFactory.GetInstance().GetRemoteService().DeleteDirectory(TempFolderPath);
                }
                catch
                {
                    if (installer.TargetType == InstallTargetType.UI)
                    {
                        MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                this.isSuccess = false;
            }
            else if (err.HadError)
            {
                if (installer.TargetType == InstallTargetType.UI)
                {
                    MessageBox.Show(Msg.Message_Install_ErrorOnLocalDBUpdate,
                        Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                try
                {
                    ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, ecode, err.ErrorMessage, installer.PackageCode, true);
                    ServiceFactory.GetInstance().GetRemoteService().DeleteDirectory(TempFolderPath);
                }
                catch
                {
                    if (installer.TargetType == InstallTargetType.UI)
                    {
                        MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Forwards importer progress to UpdateArrived, keeping the importer's sender. Unlike the
        /// other raises, it checks for a handler first.
        /// </summary>
        private void patch_SqlImported(Object sender, EventArgs e)
        {
            if (UpdateArrived != null)
            {
                UpdateArrived(sender, EventArgs.Empty);
            }
        }

        private void patch_CsvImported(Object sender, EventArgs e)
        {
            if (UpdateArrived != null)
            {
                UpdateArrived(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Maps a DbPatch error code to the installer log code. Codes not listed, such as
        /// PatchPmcDataGetFailed or Unknown, map to InstallErrorCode.UNKNOWN.
        /// </summary>
        private int GetErrorCode(DORTAVO.DbPatch.Data.ErrorCode code)
        {
            int ecode = 0;
            switch (code)
            {
                case DbPatch.Data.ErrorCode.InstallDataFileNotFound: ecode = InstallErrorCode.INSTALL_ERROR_XML_NOT_FOUND; break;
                case DbPatch.Data.ErrorCode.InstallDataFileCorrupt: ecode = InstallErrorCode.INSTALL_ERROR_XML_BROKEN; break;
                case DbPatch.Data.ErrorCode.SqlConnectionTextGetFailed: ecode = InstallErrorCode.SQL_CONNECTION_TEXT_GET_FAILED; break;
                case DbPatch.Data.ErrorCode.SqlStatementImportFailed: ecode = InstallErrorCode.SQL_STATEMENT_IMPORT_FAILED; break;
                case DbPatch.Data.ErrorCode.ConnectionOpenFailed: ecode = InstallErrorCode.CONNECTION_OPEN_FAILED; break;
                case DbPatch.Data.ErrorCode.ConnectionCloseFailed: ecode = InstallErrorCode.CONNECTION_CLOSE_FAILED; break;
                case DbPatch.Data.ErrorCode.TransactionBeginFailed: ecode = InstallErrorCode.TRANSACTION_BEGIN_FAILED; break;
                case DbPatch.Data.ErrorCode.TransactionCommitFailed: ecode = InstallErrorCode.TRANSACTION_COMMIT_FAILED; break;
                case DbPatch.Data.ErrorCode.TransactionRollbackFailed: ecode = InstallErrorCode.TRANSACTION_ROLLBACK_FAILED; break;
                default: ecode = InstallErrorCode.UNKNOWN; break;
            }
            return ecode;
        }

        /// <summary>
        /// Asks the remote service for the LocalAccessToken login data of this product. The result
        /// table comes back through the out parameter, so the table created here is replaced.
        /// </summary>
        private Hashtable GetPmcDataByRemoting(InstallHeader installData)
        {
            Hashtable table = new Hashtable();
            DORTAVO.Remoting.IRemoteService service = DORTAVO.Remoting.ServiceFactory.GetInstance().GetRemoteService();
            service.GetLoginInfo2(installData.ProductCode, new string[] { "LocalAccessToken", }, out table);
            return table;
        }

        /// <summary>
        /// Scans every token in the table for the first connection entry whose IndexCode equals
        /// serviceCode. Hashtable enumeration order is unspecified, so if several tokens match,
        /// which one wins is not defined.
        /// </summary>
        private LocalConnectionInfo GetLocalConnectionInfo(Hashtable table, string serviceCode, out string password)
        {
            LocalConnectionInfo info = null;
            password = string.Empty;
            if (table == null) { return info; }

            foreach (object obj in table.Keys)
            {
                LocalAccessToken token = table[obj] as LocalAccessToken;
                if (token != null && token.Product != null)
                {
                    foreach (LocalRemoteServiceInfo si in token.Product.RemoteServiceInfoArray)
                    {
                        for (int n = 0; n < si.ConnectionInfo.Length; n++)
                        {
                            if (si.ConnectionInfo[n] != null && si.ConnectionInfo[n].IndexCode == serviceCode)
                            {
                                info = si.ConnectionInfo[n];
                                // The decryption password is the token's AccessTicket, CompanyCode
                                // and CompanyName joined with no separator. For example, ticket T1
                                // with company code 01 and name X gives T101X.
                                password = string.Format("{0}{1}{2}", token.AccessTicket, token.Company.CompanyCode, token.Company.CompanyName);
                                break;
                            }
                        }
                        // These two extra breaks stop the outer loops as soon as the inner loop
                        // has found a match.
                        if (info != null) { break; }
                    }
                    if (info != null) { break; }
                }
            }
            return info;
        }

        /// <summary>
        /// Backs up every U entry that already exists in TargetRoot by moving it into a fresh
        /// GUID-named folder under TempRoot, keeping the same relative path. Entries whose target
        /// file does not exist yet get no backup, so rollback leaves them alone.
        /// </summary>
        public void MoveOldVersionFiles()
        {
            if (isSuccess == false) { return; }
            int count = 0;
            // A new GUID per run keeps runs from sharing a backup folder, so rollback restores
            // only this run's files.
            TempFolderPath = TempRoot + "\\" + Guid.NewGuid();
            CreateTempDirectory();
            foreach (FileSource file in installer.InstallSource.FileSource)
            {
                // A failed move or folder creation clears isSuccess, and the loop stops before
                // touching more files.
                if (isSuccess == false) { break; }
                if (file.FileAction == "U")
                {
                    string sourcePath = TargetRoot + file.TargetFilePath;
                    if (File.Exists(sourcePath))
                    {
                        MoveFile(sourcePath, TempFolderPath + file.TargetFilePath, count);
                    }
                }
                // The value is posted and then incremented, so progress runs 0..Length-1 over all
                // entries. Non-U entries are counted too. No value is posted for the entry that
                // failed.
                if (isSuccess) { UpdateArrived(count++, EventArgs.Empty); }                
            }

        }

        /// <summary>
        /// An existing folder is removed first. RemoveTempDirectory raises UpdateArrived with 1 as
        /// it does so.
        /// </summary>
        private void CreateTempDirectory()
        {
            if (Directory.Exists(TempFolderPath))
            {
                RemoveTempDirectory();
            }
            try
            {
                ServiceFactory.GetInstance().GetRemoteService().CreateDirectory(TempFolderPath);
            }
            catch
            {
                if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Moves one file into the backup folder, creating the destination folder first. On failure
        /// the UI retries as long as the user picks Retry; otherwise, and always in non-UI mode,
        /// earlier backups are restored and the error is logged.
        /// </summary>
        private void MoveFile(string SourcePath, string DestinationPath, int count)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(DestinationPath)))
                {
                    ServiceFactory.GetInstance().GetRemoteService().CreateDirectory(Path.GetDirectoryName(DestinationPath));
                }
                FileStatus status = ServiceFactory.GetInstance().GetRemoteService().MoveFile(SourcePath, DestinationPath);

                if (status != FileStatus.Success)
                {
                    if (installer.TargetType == InstallTargetType.UI)
                    {
                        DialogResult result = MessageBox.Show("下記のファイルが" + installer.ProductName + "によって使用中の可能性があります。" + Msg.NextLine + Msg.NextLine + "ファイルパス: " + SourcePath + Msg.NextLine + Msg.NextLine + Msg.Message_File_StopApplication,
                                                                  Msg.Caption_Error, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                        if (result == DialogResult.Retry)
                        {
                            // Retries by calling itself, so each Retry adds a stack frame until
                            // the move succeeds or the user cancels.
                            MoveFile(SourcePath, DestinationPath, count);
                        }
                        else
                        {
                            // count is the position of the failing entry, so listeners learn how
                            // far the backup had got before rollback began.
                            RollbackStarted(count, EventArgs.Empty);
                            RollbackTempFiles();
                            // This log call is not guarded, so a remoting failure here leaves the
                            // method through the outer catch, which rolls back a second time.
                            ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + SourcePath + Msg.Message_XXX_InUse, installer.PackageCode, true);
                            this.isSuccess = false;
                        }
                    }
                    else
                    {
                        RollbackStarted(count, EventArgs.Empty);
                        RollbackTempFiles();
                        ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + SourcePath + Msg.Message_XXX_InUse, installer.PackageCode, true);
                        this.isSuccess = false;
                    }
                }
            }
            catch
            {
                if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                // Any exception, including one from the remote calls, takes this path. It restores
                // backups but writes no installer log.
                RollbackStarted(count, EventArgs.Empty);
                RollbackTempFiles();
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Restores every U file that has a backup in TempFolderPath: the current target file is
        /// deleted, then the backup is moved back. Files without a backup stay as they are.
        /// </summary>
        private void RollbackTempFiles()
        {
            int count = this.JobInstallCount;
            try
            {
                foreach (FileSource file in installer.InstallSource.FileSource)
                {
                    if (file.FileAction == "U")
                    {
                        if (File.Exists(TempFolderPath + file.TargetFilePath))
                        {
                            if (File.Exists(TargetRoot + file.TargetFilePath))
                            {
                                ServiceFactory.GetInstance().GetRemoteService().DeleteFile(TargetRoot + file.TargetFilePath);
                            }
                            ServiceFactory.GetInstance().GetRemoteService().MoveFile(TempFolderPath + file.TargetFilePath, TargetRoot + file.TargetFilePath);
                        }
                    }
                    // Counts down from JobInstallCount, one value per entry. With 5 entries
                    // listeners see 4, 3, 2, 1, 0.
                    RollbackArrived(count--, EventArgs.Empty);
                }
                try
                {
                    // A failure to delete the emptied backup folder is ignored, because the files
                    // have already been restored by then.
                    ServiceFactory.GetInstance().GetRemoteService().DeleteDirectory(TempFolderPath);
                }
                catch
                {
                }
            }
            catch
            {
                if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Needs MoveOldVersionFiles to have run first, because copy failures roll back from
        /// TempFolderPath. ContentsCheck stops the install when the target folder is missing.
        /// </summary>
        public void Install()
        {
            if (isSuccess && ContentsCheck(TargetRoot))
            {
                DoCopy(SourceRoot, TargetRoot);
            }
        }

        /// <summary>
        /// Writes any header registry values, then records the new version, update type, group and
        /// patch-stop switch through SetUpdateVersion. That version record is written only while
        /// isSuccess still holds.
        /// </summary>
        public void InstallRegistry()
        {
            if (isSuccess && installer.InstallSource.RegistrySource != null && installer.InstallSource.RegistrySource.Length != 0)
            {
                UpdateRegistry();
            }
            if (isSuccess)
            {
                ServiceFactory.GetInstance().GetRemoteService().SetUpdateVersion(installer.RegistryRoot, installer.TargetVersion, installer.UpdateType, installer.GroupCode, installer.PatchStopSwitch, true);
                // The final progress value is the total, after the 0..n-1 values from
                // UpdateRegistry.
                UpdateArrived(JobRegistryCount, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Deletes every backup folder under TempRoot, including folders from earlier runs. Each
        /// failure is ignored, and the method does not check isSuccess.
        /// </summary>
        public void RemoveAllTempFolder()
        {
            if (Directory.Exists(TempRoot))
            {
                string[] dirPath = Directory.GetDirectories(TempRoot);
                foreach (string dir in dirPath)
                {
                    try
                    {
                        ServiceFactory.GetInstance().GetRemoteService().DeleteDirectory(dir);
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// Always raises UpdateArrived with 1, whether or not the delete succeeded.
        /// </summary>
        public void RemoveTempDirectory()
        {
            try
            {
                ServiceFactory.GetInstance().GetRemoteService().DeleteDirectory(TempFolderPath);
            }
            catch
            { }
            UpdateArrived(1, EventArgs.Empty);
        }

        /// <summary>
        /// Reports a missing target folder to the user and the remote log, then clears isSuccess. A
        /// missing folder is never created here.
        /// </summary>
        private bool ContentsCheck(string path)
        {
            if (!Directory.Exists(path))
            {
                if (installer.TargetType == InstallTargetType.UI)
                {
                    MessageBox.Show(path + Msg.Message_XXX_NotFound + Msg.NextLine + Msg.Message_Install_Quitting,
                                                              Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                try
                {
                    ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_TARGET_NOT_FOUND, "ターゲットパス: " + path + Msg.Message_XXX_NotFound, installer.PackageCode, true);
                }
                catch
                {
                    if (installer.TargetType == InstallTargetType.UI)
                    {
                        MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                isSuccess = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the target root if needed and copies the source folder's attributes onto it. It
        /// then copies every U entry with overwrite on, posting progress 0..Length-1 for every
        /// entry as MoveOldVersionFiles does.
        /// </summary>
        private void DoCopy(string Source, string Target)
        {
            if (!Directory.Exists(Target))
            {
                try
                {
                    DirectoryStatus dirStatus = ServiceFactory.GetInstance().GetRemoteService().CreateDirectory(Target);
                    if (dirStatus == DirectoryStatus.Success)
                    {
                        // Attributes are copied only when the folder was actually created by this
                        // call.
                        ServiceFactory.GetInstance().GetRemoteService().SetDirectoryAttribute(Source, Target);
                    }
                }
                catch
                {
                    if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    this.isSuccess = false;
                    return;
                }
            }
            int count = 0;
            foreach (FileSource file in installer.InstallSource.FileSource)
            {
                // A copy failure has already rolled back the backups, so the loop stops and no
                // further files are copied over the restored ones.
                if (isSuccess == false) { break; }
                if (file.FileAction == "U")
                {
                    DoCopyOneFile(Source + file.TargetFilePath, Target + file.TargetFilePath, count);
                }
                UpdateArrived(count++, EventArgs.Empty);                
            }
        }

        /// <summary>
        /// On a failed copy the UI asks twice before giving up: first a Retry/Cancel on the in-use
        /// file, then a second Retry/Cancel to confirm quitting. Only two cancels in a row start
        /// rollback; non-UI mode rolls back at once.
        /// </summary>
        private void DoCopyOneFile(string sourcefile, string targetfile, int count)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(targetfile)))
                {
                    ServiceFactory.GetInstance().GetRemoteService().CreateDirectory(Path.GetDirectoryName(targetfile));
                }
                FileStatus status = ServiceFactory.GetInstance().GetRemoteService().CopyFile(sourcefile, targetfile, true);
                if (status != FileStatus.Success)
                {
                    if (installer.TargetType == InstallTargetType.UI)
                    {
                        DialogResult result = MessageBox.Show(targetfile + Msg.Message_XXX_InUse + Msg.NextLine + Msg.Message_File_StopApplication, Msg.Caption_Error, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                        if (result == DialogResult.Retry)
                        {
                            // Each retry is a recursive call, as in MoveFile.
                            DoCopyOneFile(sourcefile, targetfile, count);
                        }
                        else
                        {
                            DialogResult result2 = MessageBox.Show(Msg.Message_Install_StillQuitting, Msg.Caption_Error, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                            if(result2==DialogResult.Retry){DoCopyOneFile(sourcefile, targetfile, count);}
                            else
                            {
                                RollbackStarted(count, EventArgs.Empty);
                                RollbackTempFiles();
                                ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + targetfile + Msg.Message_XXX_InUse, installer.PackageCode, true);
                                this.isSuccess = false;
                            }                            
                        }
                    }
                    else
                    {
                        RollbackStarted(count, EventArgs.Empty);
                        RollbackTempFiles();
                        ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(installer.RegistryRoot, InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + targetfile + Msg.Message_XXX_InUse, installer.PackageCode, true);
                        this.isSuccess = false;
                    }
                }
            }
            catch
            {
                if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                RollbackStarted(count, EventArgs.Empty);
                RollbackTempFiles();
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Writes each registry entry under SOFTWARE plus RegistryRoot plus TargetKey, flagging
        /// DWORD values and passing each entry's OverWrite setting through. An exception stops the
        /// remaining entries and clears isSuccess.
        /// </summary>
        private void UpdateRegistry()
        {
            int count = 0;

            try
            {
                foreach (RegistrySource registry in installer.InstallSource.RegistrySource)
                {
                    // The key is built by plain concatenation, so TargetKey must supply its own
                    // leading separator.
                    string strKey = "SOFTWARE\\\\" + installer.RegistryRoot + registry.TargetKey;
                    bool isDWORD = false;

                    if (registry.RVType == RVType.DWORD)
                    {
                        isDWORD = true;
                    }
                    ServiceFactory.GetInstance().GetRemoteService().SetKeyValue(strKey, registry.Name, registry.Data, isDWORD, registry.OverWrite);
                    // Progress is posted after each value is written, as 0..n-1.
                    UpdateArrived(count++, EventArgs.Empty);
                }
            }
            catch
            {
                if (installer.TargetType == InstallTargetType.UI) { MessageBox.Show(Msg.Message_Install_NoRemote, Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Does not check isSuccess, so it runs even after an earlier failure. A non-success code
        /// is stored on the header through SetInstallErrorInfo rather than the remote log, and
        /// isSuccess is cleared.
        /// </summary>
        public void StartWindowsService()
        {
            int rtn = ServiceFactory.GetInstance().GetRemoteService().StartService(this.Installer.ServiceName);
            if (rtn != InstallErrorCode.INSTALL_SUCCESS)
            {
                string msg = "サービス名: " + installer.ServiceName;
                // Codes with no matching branch leave the message as the service name alone.
                if (rtn == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND) { msg += "が見つかりません"; }
                else if (rtn == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_START) { msg += "を開始できませんでした"; }
                else if (rtn == InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION) { msg += "に関連する不明なエラーが発生しました"; }
                this.installer.SetInstallErrorInfo(rtn, msg);
                this.isSuccess = false;
            }
        }

        /// <summary>
        /// Mirrors StartWindowsService but checks for the not-stopped code in place of the
        /// not-started one.
        /// </summary>
        public void StopWindowsService()
        {
            int rtn = ServiceFactory.GetInstance().GetRemoteService().StopService(this.Installer.ServiceName);
            if (rtn != InstallErrorCode.INSTALL_SUCCESS)
            {
                string msg = "サービス名: " + installer.ServiceName;
                if (rtn == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND) { msg += "が見つかりません"; }
                else if (rtn == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_STOP) { msg += "を停止できませんでした"; }
                else if (rtn == InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION) { msg += "に関連する不明なエラーが発生しました"; }
                this.installer.SetInstallErrorInfo(rtn, msg);
                this.isSuccess = false;
            }
        }
    }
}
