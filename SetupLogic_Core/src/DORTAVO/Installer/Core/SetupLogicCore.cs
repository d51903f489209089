/*
 * Acts as the remotely callable service object of the setup helper. Starting it opens a TCP
 * remoting channel on a port taken from the port file, publishes the port actually bound for
 * clients, and arms a three-minute timer that ends the run if no client attaches. A client then
 * calls ActivateProcess with the id of a process to watch, which cancels the timer and ties that
 * process's exit to the finish event. The other public methods do file, directory, registry,
 * service and process work for the client and turn exceptions into status codes. Every way of
 * finishing goes through SetupLogicGateWay.RaiseSetupFinishedEvent, after which ApplicationEnd
 * unregisters the channel.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;

using DORTAVO.ServiceProcess;
using DORTAVO.Installer.Core.Support.IO;
using DORTAVO.Installer.Core.Support.Win32;
using DORTAVO.Installer.Core.Support.Process;
using DORTAVO.Installer.Remoting;

namespace DORTAVO.Installer.Core
{
	/// <summary>
	/// インストールロジックコア
	/// </summary>
	public class SetupLogicCore : MarshalByRefObject, ISetupRemoteSerivce
	{
		/// <summary>
		/// ウェイトタイマー
		/// </summary>
		static System.Threading.Timer m_waitTimer;

		#region リモートサービスメソッド

		/// <summary>
		/// ビジネスアプリケーションが開始されたことを通知します。
		/// </summary>
		public void ApplicationStart()
		{
			//リモートサーバ開始
			RemoteServerInitialize();

			//ウェイトタイマを開始
			m_waitTimer = new Timer(new TimerCallback(TimerExpired), null, 180000, 180000);
		}

		/// <summary>
		/// ビジネスアプリケーションが終了することを通知します。
		/// </summary>
		public void ApplicationEnd()
		{
			// Only the channel is released here; the wait timer is not touched.
			RemoteServerEnd();
		}

		/// <summary>
		/// タイマー満了時に呼び出されるメソッド
		/// </summary>
		/// <param name="state"></param>
		private void TimerExpired(object state)
		{
			// Runs on a thread-pool thread 180000 ms (three minutes) after ApplicationStart;
			// ActivateProcess sets m_waitTimer to null, so once a process is being watched this
			// check skips the shutdown.
			if (m_waitTimer != null)
			{
				// Any error from stopping or disposing is swallowed so the finish event below is
				// still raised.
				try
				{
					// The timer was created with a 180000 ms period, so due time and period are
					// both cancelled before disposal to keep it from firing again.
					m_waitTimer.Change(Timeout.Infinite, Timeout.Infinite);
					m_waitTimer.Dispose();
				}
				catch
				{ 
				}
				
				//Setup_LogicPro_Agent_Remote.exeもしくは
				//Setup_LogicPro_Agent_Self_Remote.exeを終了させるために
				//SetupFinishedイベントを発生させる
				SetupLogicGateWay.RaiseSetupFinishedEvent();
			}
		}

		/// <summary>
		/// リモートサーバを起動する
		/// </summary>
		void RemoteServerInitialize()
		{
			//PMCで使用しているポートを流用する
			int port = GetRemotePortFromPMCPortFile();

			//Remote Server 起動開始
			if (RemoteServer.CreateRemoteService(ref port) == 0)
			{
				//Remote Port を RemotePort.bl ファイルに書き込む
				CreateRemotePortFile(port);
			}
		}

		/// <summary>
		/// リモートサーバを終了する
		/// </summary>
		void RemoteServerEnd()
		{
			// Does nothing when no channel was registered, for example when every port failed.
			RemoteServer.ReleaseRemoteService();
		}

		/// <summary>
		/// RemotePort.bl ファイルから ポートをゲットする
		/// </summary>
		/// <returns></returns>
		int GetRemotePortFromPMCPortFile()
		{
			// Fallback port when the port file is missing or unreadable.
			int port = 30000;

			// This reads the file directly in the vendor folder, not the Setup subfolder that
			// CreateRemotePortFile writes, so the port read here and the port published later live
			// in different files.
			string filePath =
				$"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\SampleVendor\\RemotePort.bl";
			if (!File.Exists(filePath))
			{
				return port;
			}

			try
			{
				using var readFile = new StreamReader(filePath);

				// The first line is parsed and one is added, so a file holding 30000 gives 30001;
				// an empty file gives 1 because Convert.ToInt32 turns a null line into 0, and text
				// that is not a number throws and leaves 30000.
				port = Convert.ToInt32(readFile.ReadLine()) + 1;
			}
			catch
			{

			}

			// This is only the starting port; CreateRemoteService may move it upward until a
			// channel registers.
			return port;
		}

		/// <summary>
		/// RemotePort.bl ファイルを作成する
		/// </summary>
		/// <param name="portNum"></param>
		void CreateRemotePortFile(int portNum)
		{
			// The port file goes into a Setup subfolder, created if missing, so clients can find
			// the port actually bound, which may be higher than the one requested.
			string savePath =
				$"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\SampleVendor\\Setup";

			if (!Directory.Exists(savePath))
			{
				Directory.CreateDirectory(savePath);
			}

			string fullPath = savePath + "\\RemotePort.bl";

			// File.CreateText replaces any earlier file, so it always holds just the latest port
			// on one line.
			using var textWriter = File.CreateText(fullPath);

			textWriter.WriteLine(portNum);
		}

		/// <summary>
		/// インストールプロセスを監視するために、対象プロセスを捕捉して終了のハンドルを接続する
		/// </summary>
		/// <param name="ProcessID"></param>
		/// <returns></returns>
		public int ActivateProcess(int ProcessID)
		{
			// The timer is stopped first so the three-minute shutdown cannot fire once a client
			// has named the process to watch; if m_waitTimer is already null, as on a second call,
			// Change throws and the method returns -1 without attaching.
			try
			{
				// タイマーの停止
				m_waitTimer.Change(Timeout.Infinite, Timeout.Infinite);
				m_waitTimer.Dispose();
				m_waitTimer = null;

				// GetProcessById throws for an id with no running process, which the catch turns
				// into -1.
				Process process = Process.GetProcessById(ProcessID);
				if (process != null)
				{
					// Exited is raised only when EnableRaisingEvents is true; the handler then
					// reports setup finished, which ends this program.
					process.EnableRaisingEvents = true;
					process.Exited += process_Exited;
				}
			}
			catch
			{
				// 何らかのエラーが発生した場合でも処理を停止しない
				return -1;
			}

			// 0 means the process is now being watched.
			return 0;
		}

		/// <summary>
		/// 対象プロセスが終了したときに Setup.exe へ終了を通知する
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void process_Exited(object sender, EventArgs e)
		{
			// Forwards the watched process's exit to the same finish event that the timer and
			// TerminateProcess use.
			SetupLogicGateWay.RaiseSetupFinishedEvent();
		}

		/// <summary>
		/// ディレクトリの作成
		/// </summary>
		/// <param name="TargetPath">ディレクトリのパス</param>
		/// <returns></returns>
		public DirectoryStatus CreateDirectory(string TargetPath)
		{
			// An existing directory counts as success, so repeated calls give the same result.
			if (Directory.Exists(TargetPath))
			{
				return DirectoryStatus.Success;
			}

			try
			{
				// Missing parent folders are created too, so NotExist comes from paths such as an
				// unavailable drive.
				Directory.CreateDirectory(TargetPath);
				return DirectoryStatus.Success;
			}
			catch (DirectoryNotFoundException)
			{
				return DirectoryStatus.NotExist;
			}
			catch (UnauthorizedAccessException)
			{
				return DirectoryStatus.NoPermission;
			}
			catch (IOException)
			{
				// DirectoryNotFoundException derives from IOException and must stay caught before
				// it; this branch also covers a file already occupying the path, and errors such
				// as ArgumentException for an invalid path are not caught and reach the caller.
				return DirectoryStatus.InUse;
			}
		}

		/// <summary>
		/// ディレクトリの削除。
		/// </summary>
		/// <param name="TargetPath">対象ディレクトリ</param>
		/// <returns></returns>
		public DirectoryStatus DeleteDirectory(string TargetPath)
		{
			// A missing directory reports NotExist, unlike DeleteFile, which treats a missing file
			// as success.
			if (!Directory.Exists(TargetPath))
			{
				return DirectoryStatus.NotExist; 
			}

			try
			{
				// DirectoryPlus clears read-only attributes throughout the tree before deleting.
				DirectoryPlus.Delete(new DirectoryInfo(TargetPath));
				return DirectoryStatus.Success;
			}
			catch (IOException)
			{
				return DirectoryStatus.InUse;
			}
			catch (System.Security.SecurityException)
			{
				return DirectoryStatus.NoPermission;
			}
			catch (Exception)
			{
				// UnauthorizedAccessException derives from neither IOException nor
				// SecurityException, so it lands here as Unknown.
				return DirectoryStatus.Unknown;
			}
		}

		/// <summary>
		/// ディレクトリの属性を設定する
		/// </summary>
		/// <param name="SourcePath"></param>
		/// <param name="TargetPath"></param>
		/// <returns></returns>
		public DirectoryStatus SetDirectoryAttribute(String SourcePath, String TargetPath)
		{
			try
			{
				// The source's attributes are copied as a whole onto the target, for files and
				// directories alike; any failure becomes Unknown.
				File.SetAttributes(TargetPath, File.GetAttributes(SourcePath));
				return DirectoryStatus.Success;
			}
			catch
			{
				return DirectoryStatus.Unknown;
			}
		}

		/// <summary>
		/// ファイルを複写する
		/// </summary>
		/// <param name="SourceFilePath">Source File Path</param>
		/// <param name="TargetFilePath">Target File Path</param>
		/// <param name="Overwrite">Overwrite...?</param>
		/// <returns></returns>
		public FileStatus CopyFile(string SourceFilePath, string TargetFilePath, Boolean Overwrite)
		{
			try
			{
				// With Overwrite false, an existing target throws IOException and is reported as
				// InUse.
				File.Copy(SourceFilePath, TargetFilePath, Overwrite);
				return FileStatus.Success;
			}
			catch (FileNotFoundException)
			{
				return FileStatus.NotExist;
			}
			catch (DirectoryNotFoundException)
			{
				return FileStatus.NotExist;
			}
			catch (IOException)
			{
				// Reached only for IOExceptions other than the two not-found types, which derive
				// from it and are caught first.
				return FileStatus.InUse;
			}
			catch (UnauthorizedAccessException)
			{
				return FileStatus.NoPermission;
			}
			catch (Exception)
			{
				return FileStatus.Unknown;
			}
		}

		/// <summary>
		/// ファイルを移動する
		/// </summary>
		/// <param name="SourceFilePath">Source File Path</param>
		/// <param name="TargetFilePath">Target File Path</param>
		/// <returns></returns>
		public FileStatus MoveFile(string SourceFilePath, string TargetFilePath)
		{
			try
			{
				// File.Move is called without an overwrite flag, so an existing target raises
				// IOException and yields InUse.
				File.Move(SourceFilePath, TargetFilePath);
				return FileStatus.Success;
			}
			catch (FileNotFoundException)
			{
				return FileStatus.NotExist;
			}
			catch (DirectoryNotFoundException)
			{
				return FileStatus.NotExist;
			}
			catch (IOException)
			{
				return FileStatus.InUse;
			}
			catch (UnauthorizedAccessException)
			{
				return FileStatus.NoPermission;
			}
			catch (Exception)
			{
				return FileStatus.Unknown;
			}
		}

		/// <summary>
		/// ファイルを削除する。
		/// </summary>
		/// <param name="TargetFilePath">Target File Path</param>
		/// <returns></returns>
		public FileStatus DeleteFile(string TargetFilePath)
		{
			// A missing file already counts as deleted, so the same path may be deleted twice.
			if (!File.Exists(TargetFilePath))
			{
				return FileStatus.Success;
			}


			try
			{
				// FilePlus clears a read-only flag first so such files can be removed.
				FilePlus.Delete(TargetFilePath);
				return FileStatus.Success;
			}
			catch (IOException)
			{
				return FileStatus.InUse;
			}
			catch (System.Security.SecurityException)
			{
				return FileStatus.NoPermission;
			}
			catch (UnauthorizedAccessException)
			{
				return FileStatus.NoPermission;
			}
			catch (Exception)
			{
				return FileStatus.Unknown;
			}
		}

		/// <summary>
		/// 製品のルートパスを取得する
		/// </summary>
		/// <param name="RegistryKeyPath">レジストリキーのパス</param>
		/// <returns></returns>
		/// <remarks>
		/// 該当レジストリ値が存在しない場合の処理の戻り値は String.Empty
		/// </remarks>
		public String GetProductRootPath(String RegistryKeyPath)
		{
			var registryManager = new RegistryManager();

			try
			{
				// A missing key makes the lookup throw and yields String.Empty; a key without the
				// InstallDirectory value returns null instead.
				return registryManager.GetProductRootPath(RegistryKeyPath);
			}
			catch
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// PMCProcess.exe のフルパスを取得する
		/// </summary>
		/// <param name="RegistryKeyPath">レジストリキーのパス</param>
		/// <returns></returns>
		public string GetPMCProcessPath(string RegistryKeyPath)
		{
			RegistryManager registryManager = new RegistryManager();

			// No try block is needed here, since RegistryManager.GetPMCProcessPath already returns
			// String.Empty on its own errors.
			return registryManager.GetPMCProcessPath(RegistryKeyPath);
		}

		/// <summary>
		/// アップデートの結果を、レジストリに反映させる
		/// </summary>
		/// <param name="RegistryRootName">レジストリのルート名</param>
		/// <param name="TargetVersion">ターゲットのバージョン</param>
		/// <param name="UpdateType">アップデートの種類をExeインストーラアップデートの場合はNoneを指定
		/// クライアントアップデートの場合はClientを指定。</param>
		/// <param name="GroupCode">UpdateType.GroupClientオとき入力。</param>
		/// <param name="PatchStopSwitch">ClientPatchを停止するかいなか</param>
		/// <param name="Overwrite">参照しない（値は常に上書きする）</param>
		/// <returns></returns>
		public RegistryStatus SetUpdateVersion(
			string RegistryRootName,
			string TargetVersion,
			int UpdateType,
			string GroupCode,
			int PatchStopSwitch,
			bool Overwrite)
		{
			RegistryManager regMan = new RegistryManager();
			try
			{
				// UpdateType 0 writes CurrentVersion, 1 merges into the GU_CurrentVersion group
				// list, and any other value writes CU_CurrentVersion.
				regMan.SetRegistryUpdateVersion(RegistryRootName, TargetVersion, UpdateType, GroupCode, PatchStopSwitch, Overwrite);
				return RegistryStatus.Success;
			}
			catch (System.ArgumentException)
			{
				// RegistryManager throws ArgumentException when the key under SOFTWARE cannot be
				// opened, hence NotExist.
				return RegistryStatus.NotExist;
			}
			catch (Exception)
			{
				return RegistryStatus.Unknown;
			}
		}

		/// <summary>
		/// エラーコードを、レジストリに反映させる
		/// </summary>
		/// <param name="RegistryRootName">レジストリのルート名</param>
		/// <param name="ErrorCode">エラーコード</param>
		/// <param name="ErrorMessage">エラーメッセージ</param>
		/// <param name="PackageCode">パッケージコード（ないときは、Non-Protect を指定） [PMC対応用]</param>
		/// <param name="Overwrite">参照しない（値は常に上書きする）</param>
		/// <returns></returns>
		public RegistryStatus SetInstallerLog(
			String RegistryRootName,
			int ErrorCode,
			String ErrorMessage,
			String PackageCode,
			Boolean Overwrite)
		{
			RegistryManager regMan = new RegistryManager();
			try
			{
				// Writes the three values under SOFTWARE and the root name; a null message or
				// package code throws ArgumentNullException, which is an ArgumentException and so
				// reports NotExist.
				regMan.SetRegistryInstallerLog(RegistryRootName, ErrorCode, ErrorMessage, PackageCode, Overwrite);
				return RegistryStatus.Success;
			}
			catch (System.ArgumentException)
			{
				return RegistryStatus.NotExist;
			}
			catch (Exception)
			{
				return RegistryStatus.Unknown;
			}
		}

		/// <summary>
		/// レジストリの値を設定する
		/// </summary>
		/// <param name="RegistryKeyPath">アップデートバージョン情報がはいっているレジストレキー</param>
		/// <param name="KeyName">キーの名前</param>
		/// <param name="KeyValue">セットする ValueString</param>
		/// <param name="IsDWORD">DWORD 型への書き込みを行う場合は true</param>
		/// <param name="Overwrite">レジストリの値が存在する場合、上書きを行う</param>
		/// <returns></returns>
		public RegistryStatus SetKeyValue(
			String RegistryKeyPath,
			String KeyName,
			String KeyValue,
			Boolean IsDWORD,
			Boolean Overwrite)
		{
			RegistryManager regMan = new RegistryManager();
			try
			{
				// This writer creates the key if missing, so NotExist comes only from argument
				// errors such as a null key path; a non-numeric DWORD value raises FormatException
				// and gives Unknown.
				regMan.SetRegistryKeyValue(RegistryKeyPath, KeyName, KeyValue, IsDWORD, Overwrite);
				return RegistryStatus.Success;
			}
			catch (System.ArgumentException)
			{
				return RegistryStatus.NotExist;
			}
			catch (Exception)
			{
				return RegistryStatus.Unknown;
			}
		}

		/// <summary>
		/// 指定 Windows Service を Start する。内部では 最大3分待機する。
		/// </summary>
		/// <param name="ServiceName">Service 名</param>
		/// <returns></returns>
		/// <remarks>
		/// 戻り値について
		/// 0 は成功を表します。
		/// その他戻り値はインストールエラーコードの定義ファイルを参照してください。
		/// </remarks>
		public int StartService(string ServiceName)
		{
			return WindowsServiceInfo.StartWindowsService(ServiceName);
		}

		/// <summary>
		/// 指定 Windows Service を Stop する。内部では 最大3分待機する。
		/// </summary>
		/// <param name="ServiceName">Service 名</param>
		/// <returns></returns>
		/// <remarks>
		/// 戻り値について
		/// 0 は成功を表します。
		/// その他戻り値はインストールエラーコードの定義ファイルを参照してください。
		/// </remarks>
		public int StopService(string ServiceName)
		{
			return WindowsServiceInfo.StopWindowsService(ServiceName);
		}

		/// <summary>
		/// Exe ID をパラメータとして、実行ファイルを起動する
		/// </summary>
		/// <param name="ExecutableFilePath">実行ファイルへのパス</param>
		/// <returns></returns>
		public int RunProcessAsService(string ExecutableFilePath)
		{
			// Blocks until the started program exits, so the remote caller waits just as long.
			return ProcessAsService.Execute(ExecutableFilePath);
		}

		/// <summary>
		/// セットアッププロセスを終了する
		/// </summary>
		/// <returns></returns>
		public int TerminateProcess()
		{
			// Raises the same finish event as process exit and timer expiry, which releases
			// Program's wait and leads to ApplicationEnd.
			SetupLogicGateWay.RaiseSetupFinishedEvent();

			return 0;
		}
		#endregion
	}
}
