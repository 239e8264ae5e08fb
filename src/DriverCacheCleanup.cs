/*
 * Deletes a downloaded driver archive from a cache folder once it has been imported, locating the
 * file by its SHA-256 and extension. Only a 64-hex-digit hash and .zip, .7z or .rar are accepted.
 * The result is a boolean plus an optional log line, never an exception.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DriverBox
{
    internal static class DriverCacheCleanup
    {
        public static bool RemoveImported(string cache, string sha256, string extension, bool imported, Action<string> log = null)
        {
            if (!imported || !Regex.IsMatch(sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") ||
                (extension != ".zip" && extension != ".7z" && extension != ".rar"))
                return false;
            try
            {
                // A cache folder or archive that is a reparse point (a link or junction) is left
                // alone. The hash is lowercased to form the name, e.g. "AB…EF" with ".7z" becomes
                // "ab…ef.7z".
                if (!Directory.Exists(cache) || (File.GetAttributes(cache) & FileAttributes.ReparsePoint) != 0) return false;
                string archive = Path.Combine(cache, sha256.ToLowerInvariant() + extension);
                if (!File.Exists(archive) || (File.GetAttributes(archive) & FileAttributes.ReparsePoint) != 0) return false;
                File.Delete(archive);
                if (log != null) log("Скачанный архив удалён из кэша; распакованные драйверы сохранены.");
                return true;
            }
            catch (IOException ex) { if (log != null) log("Не удалось очистить архив из кэша: " + ex.Message); return false; }
            catch (UnauthorizedAccessException ex) { if (log != null) log("Не удалось очистить архив из кэша: " + ex.Message); return false; }
        }
    }
}
