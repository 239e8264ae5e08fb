/*
 * Builds a deduplicated copy of an app list for installation. Each item gets up to three identity
 * keys: its name (built-in items only), its URL, and its full local file path. An item is dropped
 * when any of its keys was already taken by an earlier item, so earlier items win and input order
 * is kept. Every kept item is returned as a new AppItem with its fields copied.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DriverBox
{
    // Queue identity must not collapse an allowed local utility and a different
    // user-supplied tool with the same display name.
    internal static class AppInstallQueue
    {
        public static List<AppItem> Unique(IEnumerable<AppItem> source)
        {
            var result = new List<AppItem>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (source == null)
                return result;

            foreach (var item in source)
            {
                if (item == null)
                    continue;

                // Name keys are made only for built-in items, so a user-supplied tool with a
                // built-in's display name still counts as different unless its URL or file
                // matches.
                var keys = new List<string>();
                if (item.Builtin && !string.IsNullOrWhiteSpace(item.Name))
                    keys.Add("name:" + item.Name.Trim().ToUpperInvariant());
                if (!string.IsNullOrWhiteSpace(item.Url))
                    keys.Add("url:" + item.Url.Trim());
                var path = item.Path;
                // An item with only a file name is keyed by its location under Paths.SoftDir, so
                // it collides with another item whose explicit Path points to the same file.
                if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(item.FileName))
                    path = Path.Combine(Paths.SoftDir, item.FileName);
                if (!string.IsNullOrWhiteSpace(path))
                    keys.Add("file:" + Path.GetFullPath(path).ToUpperInvariant());

                bool duplicate = false;
                foreach (var key in keys)
                    if (seen.Contains(key))
                        duplicate = true;
                if (duplicate)
                    continue;

                // Keys are recorded only for kept items; a skipped duplicate adds none, so its
                // other keys cannot block a later item.
                foreach (var key in keys)
                    seen.Add(key);
                result.Add(new AppItem
                {
                    Name = item.Name, Path = item.Path, Url = item.Url,
                    FileName = item.FileName, Args = item.Args, Builtin = item.Builtin,
                    Role = item.Role, Size = item.Size
                });
            }
            return result;
        }
    }
}
