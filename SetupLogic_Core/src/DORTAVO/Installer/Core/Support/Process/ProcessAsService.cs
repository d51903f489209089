/*
 * Starts an executable from its own folder and blocks until it exits, reporting a missing file, a
 * launch failure or success as InstallErrorCode values.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace DORTAVO.Installer.Core.Support.Process
{
	/// <summary>
	/// ExeIDをパラメータとして実行ファイルを起動する
	/// </summary>
	class ProcessAsService
	{
		/// <summary>
		/// 指定ファイルを実行する
		/// </summary>
		/// <param name="FilePath">ファイルへのパス</param>
		/// <returns></returns>
		/// <remarks>
		/// 戻り値について
		/// 0 は成功を表します。
		/// その他戻り値はインストールエラーコードの定義ファイルを参照してください。
		/// 戻り値は ISetupRemoteService を参照してください。
		/// </remarks>
		public static int Execute(string FilePath)
		{
			if (!File.Exists(FilePath))
			{
				return InstallErrorCode.INSTALL_ERROR_TARGET_NOT_FOUND;
			}

			try
			{
				// The working directory is the file's folder with a trailing separator, so
				// relative paths used by the started program resolve next to it.
				ProcessStartInfo psInfo = new ProcessStartInfo()
				{
					WorkingDirectory = Path.GetDirectoryName(FilePath) + Path.DirectorySeparatorChar,
					FileName = FilePath
				};

				using global::System.Diagnostics.Process process = new global::System.Diagnostics.Process()
				{
					StartInfo = psInfo,
				};

				process.Start();
				// The caller's remote call lasts as long as the program runs; its exit code is not
				// read, so any finished run counts as success.
				process.WaitForExit();
			}
			catch
			{
				return InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION;
			}

			return InstallErrorCode.INSTALL_SUCCESS;
		}
	}
}
