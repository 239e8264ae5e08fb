/*
 * Converts driver file paths between a root-relative form for storage and a usable absolute form.
 * Relativize turns a path under the root into one relative to it. Resolve tries a series of
 * candidate locations until one exists on disk. Both first set aside a "::" suffix and strip the
 * "\\?\" long-path prefix, then reattach the suffix to whatever they return.
 */
using System;
using System.IO;

namespace DriverBox
{
    // Keeps cached driver catalogs portable: paths are stored relative to the
    // local driver directory and resolved again on the next run.
    internal static class DriverStorePaths
    {
        /// <summary>
        /// Example: root "D:\Drivers" and full "D:\Drivers\Intel\net.inf::x" give
        /// "Intel\net.inf::x". A path equal to the root gives "" plus the suffix. A path outside
        /// the root, or one GetFullPath rejects, comes back with only the prefix removed. Matching
        /// ignores case and needs a separator after the root, so "D:\DriversOld" is not inside
        /// "D:\Drivers".
        /// </summary>
        public static string Relativize(string root, string full)
        {
            if (string.IsNullOrEmpty(full))
                return full;

            string cabSuffix;
            full = SplitCabSuffix(full, out cabSuffix);
            full = StripLongPrefix(full);
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(full))
                return full + cabSuffix;

            try
            {
                var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fileFull;
                try { fileFull = Path.GetFullPath(full); }
                catch { return full + cabSuffix; }
                fileFull = StripLongPrefix(fileFull).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                if (fileFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || fileFull.StartsWith(rootFull + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileFull, rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    return fileFull.Substring(rootFull.Length)
                        .TrimStart('\\', '/') + cabSuffix;
                }
            }
            catch { }

            return full + cabSuffix;
        }

        /// <summary>
        /// Candidates are tried in order: the stored path as given, the root plus a relative stored
        /// path, the root plus relativeFolder and fileName, then the rebased path. The first
        /// existing file wins, and candidates built from the root come back as full paths. If none
        /// exists, the stored path is returned with its prefix removed and suffix kept.
        /// </summary>
        public static string Resolve(string root, string stored, string relativeFolder, string fileName)
        {
            // When nothing was stored, the path is rebuilt from folder and file name, but only
            // when a root is available to resolve it against.
            if (string.IsNullOrEmpty(stored) && !string.IsNullOrEmpty(relativeFolder)
                && !string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(root))
                stored = Path.Combine(relativeFolder, fileName);
            if (string.IsNullOrEmpty(stored))
                return stored;

            string cabSuffix;
            stored = SplitCabSuffix(stored, out cabSuffix);
            stored = StripLongPrefix(stored);
            if (FileExists(stored))
                return stored + cabSuffix;

            if (!string.IsNullOrEmpty(root))
            {
                if (!IsRooted(stored))
                {
                    var candidate = Path.Combine(root, stored.Replace('/', Path.DirectorySeparatorChar));
                    if (FileExists(candidate))
                        return Path.GetFullPath(candidate) + cabSuffix;
                }

                if (!string.IsNullOrEmpty(relativeFolder) && !string.IsNullOrEmpty(fileName))
                {
                    var candidate = Path.Combine(root,
                        relativeFolder.Replace('/', Path.DirectorySeparatorChar), fileName);
                    if (FileExists(candidate))
                        return Path.GetFullPath(candidate) + cabSuffix;
                }

                var remapped = RebaseToRoot(root, stored);
                if (!string.IsNullOrEmpty(remapped) && FileExists(remapped))
                    return Path.GetFullPath(remapped) + cabSuffix;
            }

            return stored + cabSuffix;
        }
        /// <summary>
        /// Falls back to the original path when Relativize yields an empty string, as for the root
        /// itself with no suffix, so a non-empty input never gives an empty key.
        /// </summary>
        public static string RegistryKey(string root, string full)
        {
            var rel = Relativize(root, full);
            return string.IsNullOrEmpty(rel) ? full : rel;
        }

        // Maps the part of a stored path after the root folder's name onto the current root.
        private static string RebaseToRoot(string root, string stored)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(stored))
                return null;
            try
            {
                var rootFull = Path.GetFullPath(root)
                    .TrimEnd('\\', '/');
                // Example: root "E:\Box\Drivers" and stored "D:\Old\Drivers\Intel\net.inf" give
                // the marker "\Drivers\" and the tail "Intel\net.inf", so the result is
                // "E:\Box\Drivers\Intel\net.inf". LastIndexOf picks the deepest folder with the
                // root's name.
                var rootName = Path.GetFileName(rootFull);
                // A drive root such as "E:\" trims to "E:", which has no file name, so no rebasing
                // is tried.
                if (string.IsNullOrEmpty(rootName))
                    return null;
                var normalized = stored.Replace('/', '\\');
                var marker = "\\" + rootName + "\\";
                int index = normalized.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                    return null;
                var tail = normalized.Substring(index + marker.Length)
                    .Replace('\\', Path.DirectorySeparatorChar);
                return Path.Combine(rootFull, tail);
            }
            catch { return null; }
        }
        /// <summary>
        /// Exceptions from malformed paths become false here and in IsRooted, so the candidate
        /// chain in Resolve simply moves on.
        /// </summary>
        private static bool FileExists(string path)
        {
            try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
            catch { return false; }
        }

        private static bool IsRooted(string path)
        {
            try { return Path.IsPathRooted(path); }
            catch { return false; }
        }

        private static string SplitCabSuffix(string path, out string suffix)
        {
            suffix = "";
            if (string.IsNullOrEmpty(path))
                return path;
            // Splits at the first "::", and the suffix keeps the colons: "C:\a.cab::b.inf" becomes
            // "C:\a.cab" with suffix "::b.inf".
            int cab = path.IndexOf("::", StringComparison.Ordinal);
            if (cab < 0)
                return path;
            suffix = path.Substring(cab);
            return path.Substring(0, cab);
        }

        private static string StripLongPrefix(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            // "\\?\UNC\srv\share\x" becomes "\\srv\share\x", and "\\?\C:\x" becomes "C:\x". The
            // UNC form is tested first because it also begins with the plain prefix.
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
                return path.Substring(4);
            return path;
        }
    }
}
