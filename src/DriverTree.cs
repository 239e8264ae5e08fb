/*
 * Walks a driver folder tree with an explicit stack and returns a snapshot of file paths, the
 * folder count and per-folder errors. Reparse points, folders already visited and the working
 * folders matched by IsTemporaryDirectory are skipped. Paths are read in the \\?\ long form,
 * stored in normal form, and the file list is sorted case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DriverBox {
    internal static class DriverTree {
        internal sealed class Snapshot { public int Folders; public readonly List<string> Files = new List<string>(); public readonly List<string> Errors = new List<string>(); }
        internal static bool IsTemporaryDirectory(string name) { return name.Equals("_duplicates", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".wifi-staging-", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".driverbox-extract-", StringComparison.OrdinalIgnoreCase); }
        internal static Snapshot Scan(string root) {
            var result = new Snapshot();
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return result;
            var stack = new Stack<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rootFull = Path.GetFullPath(root); stack.Push(rootFull);
            while (stack.Count > 0) {
                var current = stack.Pop(); if (!seen.Add(current)) continue;
                try {
                    // A linked root is noted in Errors and skipped, so the result stays empty.
                    if ((File.GetAttributes(LongPath(current)) & FileAttributes.ReparsePoint) != 0) { if (current == rootFull) result.Errors.Add("Корневая папка базы является ссылкой. Индекс сохранён."); continue; }
                    // Passing 100000 folders or 500000 files throws inside the try, which records
                    // the message in Errors. The check after the try then stops the walk, leaving
                    // a partial snapshot.
                    if (++result.Folders > 100000) throw new IOException("Слишком много папок базы драйверов.");
                    foreach (var f in Directory.GetFiles(LongPath(current))) {
                        if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) continue;
                        if (result.Files.Count >= 500000) throw new IOException("Слишком много файлов базы драйверов.");
                        result.Files.Add(ShortPath(f));
                    }
                    // Subfolders are pushed in short form, so the seen set always compares paths
                    // in one form.
                    foreach (var d in Directory.GetDirectories(LongPath(current))) if (!IsTemporaryDirectory(Path.GetFileName(d))) stack.Push(ShortPath(d));
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { result.Errors.Add(current + ": " + ex.Message); }
                if (result.Folders > 100000 || result.Files.Count >= 500000) break;
            }
            result.Files.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }
        /// <summary>
        /// Applies only where the separator is a backslash. A local path gets \\?\, \\server\share
        /// becomes \\?\UNC\server\share, and a path already prefixed is kept as is.
        /// </summary>
        private static string LongPath(string path) { return (Path.DirectorySeparatorChar != '\\' || path.StartsWith("\\\\?\\", StringComparison.Ordinal)) ? path : (path.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + path.TrimStart('\\') : "\\\\?\\" + path); }
        /// <summary>
        /// Reverses LongPath: \\?\UNC\server\share becomes \\server\share, and \\?\C:\x becomes
        /// C:\x.
        /// </summary>
        private static string ShortPath(string path) { return path.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase) ? "\\\\" + path.Substring(8) : (path.StartsWith("\\\\?\\", StringComparison.Ordinal) ? path.Substring(4) : path); }
    }
}
