/*
 * Deletes a directory tree after clearing read-only attributes on every file and subdirectory,
 * recursing depth first so each level is cleared before its own delete.
 */
using System;
using System.IO;

namespace DORTAVO.Installer.Core.Support.IO
{
	/// <summary>
	/// ディレクトリ管理クラス
	/// </summary>
	public class DirectoryPlus
	{
		/// <summary>
		/// ディレクトリの削除
		/// </summary>
		/// <param name="directoryInfo">ディレクトリ情報</param>
		/// <remarks>
		/// ディレクトリの属性が Nomal になっているものも強制的に
		/// 削除するようにしました。
		/// </remarks>
		public static void Delete(DirectoryInfo directoryInfo)
		{
			FileInfo[] files = directoryInfo.GetFiles();
			for (Int32 n = 0; n < files.Length; n++)
			{
				FileInfo fi = files[n];
				// Setting Normal drops every other attribute as well, which does not matter
				// because the file is deleted right after.
				if ((fi.Attributes & FileAttributes.ReadOnly) > 0)
				{
					fi.Attributes = FileAttributes.Normal;
				}
			}
			DirectoryInfo[] subdirectory = directoryInfo.GetDirectories();
			for (Int32 n = 0; n < subdirectory.Length; n++)
			{
				DirectoryInfo di = subdirectory[n];
				// Each subdirectory is removed completely by the recursive call before this
				// level's Delete(true) runs.
				Delete(di);
			}

			//ディレクトリの属性をNormalにする
			//ディレクトリ属性をNormalにしないとReadOnly属性のフォルダを削除できない
			if ((directoryInfo.Attributes & FileAttributes.ReadOnly) > 0)
			{
				directoryInfo.Attributes = FileAttributes.Normal;
			}
			directoryInfo.Delete(true);
		}
	}
}
