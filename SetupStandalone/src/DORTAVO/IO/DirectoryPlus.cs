/*
 * Deletes a directory tree that may hold read-only entries by clearing the read-only flag, depth
 * first, before each delete.
 */
using System.IO;

namespace DORTAVO.IO
{
    /// <summary>
    /// .NET Framework クラスの拡張クラス
    /// Directory クラスに対する拡張を提供します。
    /// </summary>
    public class DirectoryPlus
    {
        // メソッドハンドラー
        public DirectoryPlus()
        { }

        /// <summary>
        /// 指定したディレクトリとその中身の「読み取り専用」属性を解除してから削除します。
        /// </summary>
        /// <param name="directoryInfo">ディレクトリ情報</param>
        public static void Delete(DirectoryInfo directoryInfo)
        {
            foreach (FileInfo eachFile in directoryInfo.GetFiles())
            {
                // A non-zero AND means the ReadOnly bit is set, whatever other bits are present.
                if ((eachFile.Attributes & FileAttributes.ReadOnly) > 0)
                {
                    // Setting Normal replaces every attribute, so hidden or archive bits are
                    // dropped as well.
                    eachFile.Attributes = FileAttributes.Normal;
                }
            }
            foreach (DirectoryInfo eachDirectory in directoryInfo.GetDirectories())
            {
                // Each subdirectory is cleared and removed before its parent, so the final delete
                // only sees this level's files.
                DirectoryPlus.Delete(eachDirectory);
            }
            if ((directoryInfo.Attributes & FileAttributes.ReadOnly) > 0)
            {
                directoryInfo.Attributes = FileAttributes.Normal;
            
            }
            // The recursive delete removes the files whose flags were just cleared.
            directoryInfo.Delete(true);
        }
    }
}
