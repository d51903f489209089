/*
 * Runs an install or update described by an XML file next to the executable. The constructor loads
 * that description and works out the source, target and temporary root paths. Callers then invoke
 * public steps in turn: moving old files into a temporary backup, copying new files, writing
 * registry values, running programs and starting or stopping a Windows service. Each step reports
 * progress through UpdateArrived, passing the progress number as the sender. The isSuccess flag is
 * shared by the steps: a failed step clears it, later loops stop, and a file failure first
 * restores the backed-up files through RollbackTempFiles and records an error code on the install
 * description.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using DORTAVO.Data;
using DORTAVO.IO;
using DORTAVO.Common;
using DORTAVO.Windows;
using DORTAVO.ESF;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using DORTAVO.ServiceProcess;


namespace DORTAVO.Installer.InstallService
{
    #region InstallService class
    /// <summary>
    /// 事前定義された動作を実装する実行クラス
    /// </summary>
    public class InstallService
    {
        #region イベントハンドラ
        /// <summary>
        /// ファイル操作及びレジストリ操作中に発生するイベント
        /// </summary>
        public event EventHandler UpdateArrived;
        /// <summary>
        /// ロールバックが開始するのを知らせるイベント
        /// </summary>
        public event EventHandler RollbackStarted;
        /// <summary>
        /// ロールバック中に発生するイベント
        /// </summary>
        public event EventHandler RollbackArrived;

        #endregion

        #region private 変数

        /// <summary>
        /// インストール実行クラスの本体
        /// </summary>
        private InstallHeader installer;
        /// <summary>
        /// インストールが成功したかどうか
        /// </summary>
        private bool isSuccess;
        /// <summary>
        /// ファイルのソースルートパス
        /// </summary>
        private string SourceRoot;
        /// <summary>
        /// ファイルのターゲットルートパス
        /// </summary>
        private string TargetRoot;
        /// <summary>
        /// 一時フォルダ
        /// </summary>
        private string TempRoot;
        /// <summary>
        /// 更新前のファイルを保存する一時フォルダ
        /// </summary>
        private string TempFolderPath;

        #endregion

        #region public プロパティ
        /// <summary>
        /// インストールが成功したかどうか（IsSuccessの取得）
        /// </summary>
        public bool IsSuccess
        {
            // Once cleared by a failed step, this flag is never set back to true in this class.
            get { return isSuccess; }
        }
        /// <summary>
        /// インストール実行クラス本体の取得
        /// </summary>
        public InstallHeader Installer
        {
            get { return installer; }
        }
        /// <summary>
        /// Autoコードのファイルの数
        /// </summary>
        public int JobAutoRunCount
        {
            // This count matches the final progress value that AutoRun raises, because AutoRun
            // raises one value for each "E" entry.
            get
            {
                int cnt = 0;
                foreach (FileSource fs in installer.InstallSource.FileSource)
                {
                    if (fs.FileAction == "E")
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }
        /// <summary>
        /// ファイル操作の数
        /// </summary>
        public int JobInstallCount
        {
            // DoCopy raises progress values 0 up to Length-1, one per entry, so its last value
            // equals this count. For example, with 5 entries the last value is 4.
            get { return installer.InstallSource.FileSource.Length - 1; }
        }
        /// <summary>
        /// レジストリ操作の数
        /// </summary>
        public int JobRegistryCount
        {
            get
            {
                // When registry entries exist, UpdateRegistry raises 0 up to Length-1 and
                // InstallRegistry then raises Length. With no entries, the final value is 1.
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

        #endregion

        #region 共通のメソッド

        #region コンストラクタ（共通）
        /// <summary>
        /// Install.xmlの内容の読み込み、ソース/ターゲットルートパスの取得
        /// </summary>
        public InstallService()
        {
            // The order matters here. SetRootPath reads RootFolderName and RegistryRoot from the
            // loaded description, so it is skipped when loading fails, and the root paths then
            // stay unset.
            isSuccess = true;

            // Installクラス本体の作成
            if (isSuccess)
            {
                CreateInstallerObject();
            }

            // ファイルのソースルートパス/ターゲットルートパスの取得
            if (isSuccess)
            {
                SetRootPath();
            }

        }
        #endregion

        #region InstallHeaderの作成
        /// <summary>
        /// The description file is looked up in the folder of the executing assembly, not in the
        /// current directory.
        /// </summary>
        private void CreateInstallerObject()
        {
            Assembly exeAssembly = Assembly.GetExecutingAssembly();

            if (File.Exists(Path.GetDirectoryName(exeAssembly.Location) + "\\" + Msg.Object_XmlFileName))
            {
                try
                {
                    // If deserialization throws, installer is not assigned. The catch then clears
                    // isSuccess, which the constructor and most public steps check.
                    installer = InstallHeader.Deserialize(Path.GetDirectoryName(exeAssembly.Location) + "\\" + Msg.Object_XmlFileName);
                }
                catch
                {
                    if (installer != null)
                    {
                        if (installer.TargetType == TargetType.NORMAL)
                        {
                            // エラーメッセージ表示処理
                            MessageBox.Show(Path.GetDirectoryName(exeAssembly.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_Broken, Msg.Caption_Error);
                        }
                        installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_XML_BROKEN, Path.GetDirectoryName(exeAssembly.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_Broken);
                    }
                    isSuccess = false;
                }
            }
            else
            {
                if (installer != null)
                {
                    if (installer.TargetType == TargetType.NORMAL)
                    {
                        // エラーメッセージ表示処理
                        MessageBox.Show(Path.GetDirectoryName(exeAssembly.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_NotFound, Msg.Caption_Error);
                    }
                    installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_XML_NOT_FOUND, Path.GetDirectoryName(exeAssembly.Location) + "\\" + Msg.Object_XmlFileName + Msg.Message_XXX_NotFound);
                }
                isSuccess = false;
            }
        }
        #endregion

        #region ファイルの各ルートパスの取得
        private void SetRootPath()
        {
            // ソースルートパスの取得（Directory.GetCurrentDirectory()は不可）
            SourceRoot = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + installer.RootFolderName;

            // ターゲットルートパスの取得
            TargetRoot = GetProductRootPath();

            // テンポラリフォルダパスの取得
            TempRoot = Environment.CurrentDirectory + "\\" + Msg.Object_TempFolderName;
        }
        #endregion

        #region ターゲットルートパスの取得
        /// <summary>
        /// Reads InstallDirectory from the product's local-machine key. A missing key makes
        /// GetValue throw on null. The catch then records INSTALL_ERROR_REGISTRY_NOT_FOUND, clears
        /// isSuccess and returns an empty string.
        /// </summary>
        private string GetProductRootPath()
        {
            RegistryKey regkey = null;
            try
            {
                regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\" + installer.RegistryRoot);
                return (string)regkey.GetValue("InstallDirectory");
            }
            catch
            {
                // A message box appears only for the NORMAL target type. Other target types record
                // the error silently, and the same rule applies in every error branch of this
                // class.
                if (installer.TargetType == TargetType.NORMAL)
                {
                    // エラーメッセージ表示処理
                    MessageBox.Show(Msg.Message_Registry_ProductNotFound, Msg.Caption_Error);
                }
                installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_REGISTRY_NOT_FOUND, Msg.Message_Registry_ProductNotFound);
                isSuccess = false;
                return "";
            }
            finally
            {
                if (regkey != null)
                {
                    regkey.Close();
                }
            }
        }
        #endregion

        #region AutoRun
        /// <summary>
        /// Runs each "E" entry from the source root, one at a time. Each program must exit before
        /// the next one starts, and progress runs 1, 2, 3 and so on.
        /// </summary>
        public void AutoRun()
        {
            if (isSuccess)
            {
                int count = 0;
                foreach (FileSource fs in installer.InstallSource.FileSource)
                {
                    if (fs.FileAction == "E")
                    {
                        count++;

                        // プログラムを実行する
                        ExecuteProgram(SourceRoot + fs.TargetFilePath);

                        // 進捗度タイマーの進捗度を上げる
                        UpdateArrived(count, EventArgs.Empty);
                    }
                }
            }
        }
        /// <summary>
        /// A missing file is skipped and launch failures are swallowed, so AutoRun still raises
        /// progress for that entry.
        /// </summary>
        private void ExecuteProgram(string sourceFullPath)
        {
            if (File.Exists(sourceFullPath))
            {
                try
                {
                    ProcessStartInfo i = new ProcessStartInfo();
                    // The working directory is the program's own folder with a trailing separator.
                    i.WorkingDirectory = Path.GetDirectoryName(sourceFullPath) + Path.DirectorySeparatorChar;
                    i.FileName = sourceFullPath;
                    using Process p = new Process();
                    p.StartInfo = i;
                    p.Start();
                    p.WaitForExit();
                }
                catch
                {
                }
            }
        }

        #endregion

        #endregion

        #region アップデート専用のメソッド

        #region 古いバージョンのファイルの移動
        /// <summary>
        /// Must run before Install for rollback to work, because this method sets TempFolderPath.
        /// It gives each call a fresh folder named by a new GUID under TempRoot.
        /// </summary>
        public void MoveOldVersionFiles()
        {
            int count = 0;
            // テンポラリフォルダパスの作成
            TempFolderPath = TempRoot + "\\" + Guid.NewGuid();
            CreateTempDirectory();

            foreach (FileSource fs in installer.InstallSource.FileSource)
            {
                // ファイルの削除や移動処理が失敗した場合ループ処理を中断し、
                // ロールバック後 imstaller.SetInstallErroInfo()をセットして終了する
                if (!isSuccess) break;

                // Only "U" entries whose target file already exists are backed up. TargetFilePath
                // is appended with no separator, so C:\App plus \bin\a.dll becomes
                // C:\App\bin\a.dll, and the backup keeps the same relative layout.
                if (fs.FileAction == "U")
                {
                    string TargetFullPath = TargetRoot + fs.TargetFilePath;

                    // コピー先のファイル有無を確認
                    if (File.Exists(TargetFullPath))
                    {
                        MoveFile(TargetFullPath, TempFolderPath + fs.TargetFilePath, count);
                    }
                }

                // 進捗度タイマーの進捗度を上げる
                if (isSuccess)
                {
                    // Post-increment makes the first progress value 0. After a failed move, no
                    // progress is raised, and the loop breaks on the next pass.
                    UpdateArrived(count++, EventArgs.Empty);
                }
            }
        }
        #endregion

        #region テンポラリフォルダ作成・削除
        private void CreateTempDirectory()
        {
            // テンポラリフォルダが既に存在した場合削除する
            if (Directory.Exists(TempFolderPath))
            {
                // Deleting through RemoveTempDirectory also raises UpdateArrived with the value 1.
                RemoveTempDirectory();
            }

            // テンポラリフォルダを作成する
            Directory.CreateDirectory(TempFolderPath);
        }
        #endregion

        #region ファイル移動処理
        private void MoveFile(string SourcePath, string DestinationPath, int count)
        {
            try
            {
                // 移動先のフォルダが存在しない場合はフォルダを作成する
                if (!Directory.Exists(Path.GetDirectoryName(DestinationPath)))
                {
                    // Backups of files in nested folders need their parent folders to exist in the
                    // temporary tree first.
                    Directory.CreateDirectory(Path.GetDirectoryName(DestinationPath));
                }

                // ファイル移動の実行
                File.Move(SourcePath, DestinationPath);
            }
            catch (Exception)
            {
                // count is the index of the entry being moved. On failure it is passed to
                // RollbackStarted, so progress can step back from that point.
                DialogResult result;

                if (installer.TargetType == TargetType.NORMAL)
                {
                    // エラーメッセージ表示処理
                    result = MessageBox.Show("下記のファイルが" + installer.ProductName + "によって使用中の可能性があります。" + Msg.NextLine
                                                + Msg.NextLine + "ファイルパス: " + SourcePath + Msg.NextLine + Msg.NextLine + Msg.Message_File_StopApplication
                                               , Msg.Caption_Error, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);

                    // リトライ処理（MessageBoxを表示させながら処理を止めておく）
                    if (result == DialogResult.Retry)
                    {
                        // Each Retry makes a nested call, and the dialog keeps the install paused
                        // until the file can be moved or the user cancels.
                        MoveFile(SourcePath, DestinationPath, count);
                    }
                    else
                    {
                        // 進捗度タイマーの進捗度を上げる
                        RollbackStarted(count, EventArgs.Empty);
                        // ロールバック実行
                        RollbackTempFiles();
                        // The rollback runs before isSuccess is cleared, so files already moved
                        // are returned before MoveOldVersionFiles breaks out of its loop.
                        installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + SourcePath + Msg.Message_XXX_InUse);
                        isSuccess = false;
                    }
                }
                else
                {
                    // 進捗度タイマーの進捗度を上げる
                    RollbackStarted(count, EventArgs.Empty);
                    // ロールバック実行
                    RollbackTempFiles();
                    installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + SourcePath + Msg.Message_XXX_InUse);
                    isSuccess = false;
                }
            }
        }
        #endregion

        #region テンポラリフォルダからロールバック
        /// <summary>
        /// Restores every "U" entry that has a backup. Any new file at the target is deleted first,
        /// because File.Move fails when the destination exists.
        /// </summary>
        private void RollbackTempFiles()
        {
            // Rollback progress counts down. With 5 entries it raises 4, 3, 2, 1, 0, one value for
            // every entry, whatever its action.
            int count = JobInstallCount;

            foreach (FileSource fs in installer.InstallSource.FileSource)
            {
                if (fs.FileAction == "U")
                {
                    if (File.Exists(TempFolderPath + fs.TargetFilePath))
                    {
                        // ターゲットパスに更新ファイルが作られていたら削除しておく
                        if (File.Exists(TargetRoot + fs.TargetFilePath))
                        {
                            FilePlus.Delete(TargetRoot + fs.TargetFilePath);
                        }
                        // ファイルを戻す
                        File.Move(TempFolderPath + fs.TargetFilePath, TargetRoot + fs.TargetFilePath);
                    }
                }

                RollbackArrived(count--, EventArgs.Empty);
            }

            // Failure to delete the temporary folder is ignored so that the error recorded by the
            // caller is kept.
            try
            {
                // 一時フォルダを削除する
                DirectoryPlus.Delete(new DirectoryInfo(TempFolderPath));
            }
            catch
            {
            }
        }
        #endregion

        #endregion

        #region インストール専用のメソッド

        #region インストールメソッド（コピーライト）
        /// <summary>
        /// ソースからターゲットへファイルのコピーを開始する
        /// Installフレームのソースフォルダの内容をターゲットフレームに設置する
        /// </summary>
        public void Install()
        {
            // ContentsCheck is evaluated before isSuccess. A missing target therefore records its
            // own error even after an earlier step has failed.
            if (ContentsCheck(TargetRoot) && isSuccess)
            {
                DoCopy(SourceRoot, TargetRoot);
            }
        }
        #endregion

        #region インストールメソッド（レジストリ）
        /// <summary>
        /// レジストリの内容をターゲットフレームに設置する
        /// </summary>
        public void InstallRegistry()
        {
            // レジストリタグが存在する場合
            if (isSuccess && installer.InstallSource.RegistrySource != null && installer.InstallSource.RegistrySource.Length != 0)
            {
                // This only runs when the description has at least one registry entry.
                UpdateRegistry();
            }

            // アップデートバージョンを設定する
            if (isSuccess)
            {
                // The update version is set only when every earlier step succeeded, and this final
                // progress value equals JobRegistryCount.
                installer.SetUpdateVersion();
                UpdateArrived(JobRegistryCount, EventArgs.Empty);
            }
        }
        #endregion

        #region テンポラリフォルダ（複数フォルダ）削除メソッド
        /// <summary>
        /// Deletes every subfolder under TempRoot, including the GUID folders of other
        /// MoveOldVersionFiles calls. Each folder that cannot be deleted is skipped.
        /// </summary>
        public void RemoveAllTempFolder()
        {
            if (Directory.Exists(TempRoot))
            {
                DirectoryInfo[] di = new DirectoryInfo(TempRoot).GetDirectories();
                foreach (DirectoryInfo folder in di)
                {
                    try
                    {
                        DirectoryPlus.Delete(folder);
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

        #region テンポラリフォルダ削除メソッド
        /// <summary>
        /// Deletes only this instance's backup folder. The progress value 1 is raised even when the
        /// deletion fails.
        /// </summary>
        public void RemoveTempDirectory()
        {
            try
            {
                DirectoryPlus.Delete(new DirectoryInfo(TempFolderPath));
            }
            catch
            {
            }

            UpdateArrived(1, EventArgs.Empty);
        }
        #endregion

        #region ターゲットフォルダ存在チェック
        /// <summary>
        /// ターゲットフレームの有無を確認する
        /// </summary>
        /// <param name="path">ターゲットフレームのパス</param>
        /// <returns></returns>
        private bool ContentsCheck(string path)
        {
            // A missing target folder records INSTALL_ERROR_TARGET_NOT_FOUND and clears isSuccess,
            // which stops Install before any copy.
            if (!Directory.Exists(path))
            {
                if (installer.TargetType == TargetType.NORMAL)
                {
                    // エラーメッセージ表示処理
                    MessageBox.Show(path + Msg.Message_XXX_NotFound + Msg.NextLine + Msg.Message_Install_Quitting,
                        Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_TARGET_NOT_FOUND, "ターゲットパス: " + path + Msg.Message_XXX_NotFound);
                isSuccess = false;
                return false;
            }
            return true;
        }
        #endregion

        #region コピーライト
        /// <summary>
        /// 指定フォルダのファイル及びサブフォルダの中身をコピーする
        /// </summary>
        /// <param name="Source">コピー元パス</param>
        /// <param name="Target">コピー先パス</param>
        private void DoCopy(string Source, string Target)
        {
            // フォルダが無い場合作成する
            if (!Directory.Exists(Target))
            {
                // A root that has to be created here takes the attributes of the source root.
                Directory.CreateDirectory(Target);
                // 作成されたフォルダの属性をコピー元と同一にする
                File.SetAttributes(Target, File.GetAttributes(Source));
            }

            // Progress is raised for every entry, not only for copied ones, so the values run from
            // 0 up to JobInstallCount.
            int count = 0;

            foreach (FileSource fs in installer.InstallSource.FileSource)
            {
                // 各ファイルのファイルコピーが失敗した場合中止する
                if (!isSuccess) break;

                // ファイルのコピー処理前にファイルの処理内容をチェックする
                if (fs.FileAction == "U")
                {
                    // Only "U" entries are copied, using the same relative path under both roots.
                    DoCopyOneFile(Source + fs.TargetFilePath, Target + fs.TargetFilePath, count);
                }

                // 進捗度タイマーの進捗度を上げる
                UpdateArrived(count++, EventArgs.Empty);
            }

        }
        #endregion

        #region 単一ファイル書き込み処理
        private void DoCopyOneFile(string sourcefile, string targetfile, int count)
        {
            // Copying overwrites existing files. Failure is expected mainly when the target file
            // is in use.
            try
            {
                // コピー先のフォルダが存在しない場合は作成する
                if (!Directory.Exists(Path.GetDirectoryName(targetfile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetfile));
                }

                // ファイルのコピー処理
                File.Copy(sourcefile, targetfile, true);
            }
            catch (Exception)
            {
                // 使用中のファイルに上書きした場合のエラー処理
                if (installer.TargetType == TargetType.NORMAL)
                {
                    // エラーメッセージ表示処理
                    DialogResult result = MessageBox.Show(targetfile + Msg.Message_XXX_InUse + Msg.NextLine + Msg.Message_File_StopApplication, Msg.Caption_Error,
                                                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                    // For NORMAL targets, two Retry/Cancel prompts must both be cancelled before
                    // rollback happens. A Retry on either prompt makes a nested call that tries
                    // the copy again.
                    if (result == DialogResult.Retry)
                    {
                        DoCopyOneFile(sourcefile, targetfile, count);
                    }
                    else
                    {
                        DialogResult result2 = MessageBox.Show(Msg.Message_Install_StillQuitting, Msg.Caption_Error, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                        if (result2 == DialogResult.Retry)
                        {
                            DoCopyOneFile(sourcefile, targetfile, count);
                        }
                        else
                        {
                            // 進捗度タイマーの進捗度を上げる
                            RollbackStarted(count, EventArgs.Empty);
                            // テンポラリフォルダから移動する
                            RollbackTempFiles();
                            installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + targetfile + Msg.Message_XXX_InUse);
                            isSuccess = false;
                        }
                    }
                }
                else
                {
                    // 進捗度タイマーの進捗度を上げる
                    RollbackStarted(count, EventArgs.Empty);
                    // テンポラリフォルダから移動する
                    RollbackTempFiles();
                    installer.SetInstallErrorInfo(InstallErrorCode.INSTALL_ERROR_FILE_IN_USE, "ファイルパス: " + targetfile + Msg.Message_XXX_InUse);
                    isSuccess = false;
                }
            }
        }
        #endregion

        #region レジストリアップデート処理
        /// <summary>
        /// Each entry's key is created or opened under the product's local-machine root plus
        /// TargetKey.
        /// </summary>
        private void UpdateRegistry()
        {
            int count = 0;
            foreach (RegistrySource rs in installer.InstallSource.RegistrySource)
            {
                string targetkey = @"SOFTWARE\\" + installer.RegistryRoot + rs.TargetKey;
                RegistryKey key = Registry.LocalMachine.CreateSubKey(targetkey);

                try
                {
                    // When OverWrite is false, a value is written only if that name does not exist
                    // yet. This keeps any value already set on the machine.
                    if (!rs.OverWrite)
                    {
                        if (key.GetValue(rs.Name) == null)
                        {
                            WriteValueTypeData(rs, key);
                        }
                    }
                    else
                    {
                        WriteValueTypeData(rs, key);
                    }
                }
                finally
                {
                    // 進捗度タイマーの進捗度を上げる
                    UpdateArrived(count++, EventArgs.Empty);
                    // Progress and Close sit in finally, so they happen even when writing a value
                    // throws. There is no catch, so that exception still reaches the caller of
                    // InstallRegistry.
                    key.Close();
                }
            }
        }
        #endregion

        #region RVTypeに従って処理を行う
        private void WriteValueTypeData(RegistrySource rs, RegistryKey key)
        {
            // Every case except DWORD passes rs.Data unchanged. The stored registry kind then
            // follows SetValue's inference from the runtime type of the object.
            switch (rs.RVType)
            {

                // 文字列
                case RVType.String:
                    key.SetValue(rs.Name, rs.Data);
                    break;
                // 整数
                case RVType.DWORD:
                    // rs.Data is parsed as a 64-bit integer and split by GetMaximumDWORD. For
                    // example, "100" gives [100, 0], and 100 is stored.
                    int[] dData = GetMaximumDWORD(Convert.ToInt64(rs.Data));
                    key.SetValue(rs.Name, dData[0] + dData[1]);
                    break;
                // 展開可能な文字列
                case RVType.ExpandString:
                    key.SetValue(rs.Name, rs.Data);
                    break;
                // バイナリフォーマットの文字列
                case RVType.Binary:
                    key.SetValue(rs.Name, rs.Data);
                    break;
                // ＮＵＬＬで終わる配列
                case RVType.MultiString:
                    key.SetValue(rs.Name, rs.Data);
                    break;
                // その他
                default:
                    key.SetValue(rs.Name, rs.Data);
                    break;
            }
        }

        /// <summary>
        /// Splits a value into two ints: the first is capped at int.MaxValue and the second holds
        /// the rest. For example, 3000000000 gives [2147483647, 852516353]. Values at or below
        /// int.MaxValue, negatives included, give [value, 0].
        /// </summary>
        private int[] GetMaximumDWORD(long data)
        {
            int[] datas = new int[2];
            try
            {
                if (data > int.MaxValue)
                {
                    datas[0] = int.MaxValue;
                    // A remainder above int.MaxValue makes Convert.ToInt32 throw an
                    // OverflowException. The catch then fills both slots with int.MaxValue.
                    datas[1] = Convert.ToInt32(data - int.MaxValue);
                }
                else
                {
                    datas[0] = (int)data;
                    datas[1] = 0;
                }
            }
            catch (Exception)
            {
                datas[0] = int.MaxValue;
                datas[1] = int.MaxValue;
            }
            return datas;
        }
        #endregion

        #region Windowsサービスを開始するメソッド
        public void StartWindowsService()
        {
            // The result is an InstallErrorCode value, and INSTALL_SUCCESS means the service
            // started.
            int ret = WindowsServiceInfo.StartWindowsService(this.Installer.ServiceName);

            if (ret != InstallErrorCode.INSTALL_SUCCESS)
            {
                string message = "サービス名: " + installer.ServiceName;
                if (ret == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND)
                {
                    message += "が見つかりません";
                }
                else if (ret == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_START)
                {
                    message += "を開始できませんでした";
                }
                else if (ret == InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION)
                {
                    message += "に関連する不明なエラーが発生しました";
                }

                // Codes not matched above keep only the service-name prefix in the message. All
                // failures record the code and clear isSuccess.
                installer.SetInstallErrorInfo(ret, message);
                isSuccess = false;
            }
        }
        #endregion

        #region Windowsサービスを停止するメソッド
        public void StopWindowsService()
        {
            int ret = WindowsServiceInfo.StopWindowsService(this.Installer.ServiceName);

            if (ret != InstallErrorCode.INSTALL_SUCCESS)
            {
                string message = "サービス名: " + installer.ServiceName;

                if (ret == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND)
                {
                    message += "が見つかりません";
                }
                else if (ret == InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_STOP)
                {
                    message += "を停止できませんでした";
                }
                else if (ret == InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION)
                {
                    message += "に関連する不明なエラーが発生しました";
                }

                // Stopping mirrors StartWindowsService. Here INSTALL_ERROR_SERVICE_NOT_STOP takes
                // the place of NOT_START, and unmatched codes keep only the prefix.
                installer.SetInstallErrorInfo(ret, message);
                isSuccess = false;
            }
        }
        #endregion

        #endregion

    }
    #endregion
}
