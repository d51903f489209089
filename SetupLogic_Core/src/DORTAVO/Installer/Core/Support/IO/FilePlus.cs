/*
 * Deletes one file, first clearing a read-only flag that would otherwise make FileInfo.Delete
 * fail; both branches end in the same Delete call.
 */
using System;
using System.IO;

namespace DORTAVO.Installer.Core.Support.IO
{
	/// <summary>
	/// ファイル操作クラス
	/// </summary>
	public class FilePlus
	{
		/// <summary>
		/// ファイルを削除する
		/// </summary>
		/// <param name="filePath">ファイルへのパス</param>
		/// <remarks>
		/// ファイルの属性が Nomal になっているものも強制的に
		/// 削除するようにしました。
		/// </remarks>
		public static void Delete(String filePath)
		{
			FileInfo fi = new FileInfo(filePath);
			if ((fi.Attributes & FileAttributes.ReadOnly) > 0)
			{
				fi.Attributes = FileAttributes.Normal;
				fi.Delete();
			}
			else
			{
				fi.Delete();
			}
		}
	}
}
