using System.IO;

namespace DORTAVO.IO
{
    /// <summary>
    /// .NET Framework クラスの拡張クラス
    /// File クラスに対する拡張を提供します。
    /// </summary>
    public class FilePlus
    {
        // メソッドハンドラー
        public FilePlus()
        { }

        /// <summary>
        /// 指定したパスにファイルを削除します。
        /// バイナリファイルが存在しない場合は例外をスローします。
        /// バイナリ属性が「読み取り専用」 の場合は強制的に削除可能状態にしてから削除します。
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        public static void Delete(string filePath)
        {
            FileInfo targetInfo = new FileInfo(filePath);
            // The read-only flag must be cleared first, because deleting a read-only file throws.
            if ((targetInfo.Attributes & FileAttributes.ReadOnly) > 0)
            {
                targetInfo.Attributes = FileAttributes.Normal;
                // For a missing file the Attributes read above throws first, so this delete never
                // runs on it.
                targetInfo.Delete();
            }
            else
            {
                targetInfo.Delete();
            }
        }
    }
}
