/*
 * Fetches a driver archive by category id. It reads the JSON catalog, picks the pack whose id
 * matches ignoring case, checks the pack's URL and hash, and returns a local .zip path under the
 * temp folder. A cached copy whose SHA-256 matches is returned without downloading. Otherwise the
 * archive is downloaded to a side file and replaces the cache only after its hash matches.
 * Catalog, lookup, URL and hash failures are raised as IOException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DriverBox
{
    // Pins each driver archive to the hash published beside it on the official site.
    // The hash makes a mirror tamper-evident; HTTPS checks transport and host.
    internal static class DriverDownloads
    {
        public const string CatalogUrl = "https://devicehub.example/driverbox/drivers/catalog.json";

        internal sealed class Manifest
        {
            public List<Pack> packs { get; set; }
        }

        internal sealed class Pack
        {
            public string id { get; set; }
            public string url { get; set; }
            public string sha256 { get; set; }
        }

        public static string Download(string id)
        {
            Manifest manifest;
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                // Only WebException is wrapped; other exceptions, such as one from malformed JSON
                // in Deserialize, propagate unchanged.
                try { manifest = new JavaScriptSerializer().Deserialize<Manifest>(wc.DownloadString(CatalogUrl)); }
                catch (WebException ex) { throw new IOException("Не удалось получить каталог драйверов с сайта.", ex); }
            }

            Pack pack = null;
            if (manifest != null && manifest.packs != null)
                foreach (var candidate in manifest.packs)
                    if (candidate != null && string.Equals(candidate.id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        pack = candidate;
                        break;
                    }
            if (pack == null)
                throw new IOException("Пакет этой категории пока не опубликован на сайте.");
            Uri packUri;
            // The URL must be absolute HTTPS on one of the three listed hosts, and its path must
            // end in ".zip" ignoring case; the query string is not part of AbsolutePath, so
            // ".../pack.zip?x=1" passes.
            if (!Uri.TryCreate(pack.url, UriKind.Absolute, out packUri)
                || packUri.Scheme != Uri.UriSchemeHttps
                || (!string.Equals(packUri.Host, "devicehub.example",
                       StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(packUri.Host, "cdn.devicehub.example",
                       StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(packUri.Host, "files.mirrorhost.example",
                       StringComparison.OrdinalIgnoreCase))
                || !packUri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new IOException("В каталоге драйверов неверная ссылка на архив.");
            // Only the length is checked here; a 64-character value that is not hex never matches
            // in SameHash, so the download then fails with the mismatch message.
            if (string.IsNullOrWhiteSpace(pack.sha256) || pack.sha256.Length != 64)
                throw new IOException("В каталоге драйверов нет контрольной суммы архива.");

            string dir = Path.Combine(Path.GetTempPath(), "DriverBox-driver-packs");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, id + ".zip");
            if (File.Exists(file) && SameHash(file, pack.sha256))
                return file;

            string download = file + ".download";
            try
            {
                using (var wc = new WebClient()) wc.DownloadFile(packUri, download);
                if (!SameHash(download, pack.sha256))
                    throw new IOException("Контрольная сумма архива драйверов не совпадает.");
                // File.Move does not overwrite, so the old file is removed first; the hash check
                // above runs before this, so a bad download never displaces the cached file.
                if (File.Exists(file)) File.Delete(file);
                File.Move(download, file);
                return file;
            }
            finally { try { if (File.Exists(download)) File.Delete(download); } catch { } }
        }

        private static bool SameHash(string file, string expected)
        {
            // BitConverter.ToString gives uppercase hex pairs joined by dashes, such as
            // "0A-1B-..."; removing the dashes leaves 64 characters, which are compared with the
            // catalog value ignoring case.
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")
                    , expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
