/*
 * Copies every file under the source folder into DriverBox-offline\driver on the destination,
 * keeping relative paths, and returns how many files were newly written. Each new file is first
 * written under a .partial name and compared with its source, and it gets its final name only
 * after the contents match.
 */
using System;
using System.IO;
namespace DriverBox
{
    // Exports the local library to a drive and verifies each copied file.
    static class OfflineCollection
    {
        public static int Export(string source, string destination)
        {
            string sourceRoot = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.Combine(Path.GetFullPath(destination), "DriverBox-offline", "driver");
            string targetRoot = target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects a target inside the source and a source inside the target. Without this
            // check the copy would walk into its own output. The trailing separators keep C:\lib
            // from matching C:\library.
            if (targetRoot.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase) ||
                sourceRoot.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Выберите папку вне исходной коллекции.");
            int copied = 0;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Ссылки не экспортируются.");
                string relative = Path.GetFullPath(file).Substring(sourceRoot.Length);
                // Leftovers from unfinished downloads are not exported.
                if (relative.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) || relative.EndsWith(".download", StringComparison.OrdinalIgnoreCase)) continue;
                string output = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // On a rerun, matching files are left as they are and are not counted. A file with
                // different contents stops the whole export.
                if (File.Exists(output))
                {
                    if (!DownloadStorage.SameContents(file, output)) throw new IOException("На USB уже есть другой файл: " + relative);
                }
                else
                {
                    string temp = output + ".partial";
                    File.Copy(file, temp, true);
                    if (!DownloadStorage.SameContents(file, temp)) throw new IOException("Не совпала копия на USB: " + relative);
                    File.Move(temp, output);
                    copied++;
                }
            }
            return copied;
        }
    }
}
