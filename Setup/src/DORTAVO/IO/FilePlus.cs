/*
 * Deletes a file even when it is marked read-only.
 */
using System.IO;

namespace DORTAVO.IO
{
	public class FilePlus
	{
		public FilePlus()
		{
		}

		#region パブリック メソッド
		/// <summary>
		/// 指定したファイルを削除する
		/// </summary>
		/// <param name="filePath">削除するファイルのフルパス</param>
		public static void Delete(string filePath)
		{
			FileInfo fileInfo = new FileInfo(filePath);
			//読み取り専用ファイルの削除
			if (fileInfo.Exists && (fileInfo.Attributes & FileAttributes.ReadOnly) > 0)
			{
				// Clearing the read-only flag first lets FileInfo.Delete remove the file; this
				// resets every other attribute as well.
				fileInfo.Attributes = FileAttributes.Normal;
				fileInfo.Delete();
			}
			else
			{
				fileInfo.Delete();

			}
		}

		#endregion

	}
}
