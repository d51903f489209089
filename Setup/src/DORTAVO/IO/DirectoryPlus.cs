/*
 * Deletes a directory tree. It first clears read-only attributes on its files, deletes
 * subdirectories depth-first the same way, then clears the directory's own attribute, so the final
 * recursive delete is not blocked by read-only entries.
 */
using System.IO;

namespace DORTAVO.IO {
    public class DirectoryPlus {

        public DirectoryPlus() {
        }


        public static void Delete(DirectoryInfo directoryInfo) {

            foreach (FileInfo fi in directoryInfo.GetFiles()) {
                if ((fi.Attributes & FileAttributes.ReadOnly) > 0) {
                    // Setting Normal replaces every attribute on the file, not only ReadOnly.
                    fi.Attributes = FileAttributes.Normal;
                }
            }

            foreach (DirectoryInfo di in directoryInfo.GetDirectories()) {
                Delete(di);
            }

            if ((directoryInfo.Attributes & FileAttributes.ReadOnly) > 0) {
                directoryInfo.Attributes = FileAttributes.Normal;
            }

            // Subdirectories were already removed by the recursive calls, so this deletes the
            // now-writable files and the directory itself.
            directoryInfo.Delete(true);
        }

    }
}
