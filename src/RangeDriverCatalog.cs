/*
 * Finds server-hosted drivers for a device by matching its hardware and compatible IDs against two
 * JSON indexes fetched from one fixed HTTPS root. FindUpdate and FindForInstall use a lightweight
 * update index and return a package description without downloading anything. Resolve uses the
 * full index to fetch an exact byte range of a shared archive, verify it by SHA-256, unpack it and
 * let the installer pick a compatible package. Both indexes live in static fields guarded by one
 * lock, so concurrent checks share a single download. A failed update index is retried no sooner
 * than two minutes later, and the full index stays cached once it deserializes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DriverBox
{
    internal static class RangeDriverCatalog
    {
        private const string DirectRoot = "https://storage.packages.example/";
        /// <summary>
        /// Full index filled by Load; it stays null until a download deserializes to a non-null
        /// list, and it is never cleared afterwards.
        /// </summary>
        private static List<Entry> cached;
        /// <summary>
        /// Update index keyed by hardware ID, case-insensitive; one entry appears under every ID it
        /// lists.
        /// </summary>
        private static Dictionary<string, List<Entry>> updates;
        private static bool updatesAttempted;
        /// <summary>
        /// default(DateTime) means no retry is pending; otherwise it holds the earliest UTC time a
        /// failed update index may be fetched again.
        /// </summary>
        private static DateTime nextIndexRetryUtc;
        /// <summary>
        /// Serializes index loading and lookups in FindCandidate and Load, so the static fields are
        /// never filled twice at once.
        /// </summary>
        private static readonly object Gate = new object();

        internal sealed class Entry : RangeDriverEntry { public Entry() { } }

        /// <summary>
        /// With a non-negative offset it asks for the inclusive byte range offset to
        /// offset+length-1, so offset 1000 and length 500 request bytes 1000-1499. The default
        /// offset of -1 fetches the whole file. Redirects are not followed, so the request never
        /// moves to another location.
        /// </summary>
        private static HttpWebResponse Open(string relative, long offset = -1, long length = 0)
        {
            Func<string, HttpWebResponse> request = root =>
            {
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create(root + relative);
                q.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                q.Timeout = q.ReadWriteTimeout = 15000;
                q.AllowAutoRedirect = false;
                if (offset >= 0) q.AddRange(offset, offset + length - 1);
                return (HttpWebResponse)q.GetResponse();
            };
            return request(DirectRoot);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<Entry> ReadUpdateEntries(MemoryStream bytes)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 128 * 1024 * 1024 };
            // GetBuffer can be longer than the written data, so only the first Length bytes are
            // decoded; the 128 MB read cap keeps Length within int range.
            string json = Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
            return ser.Deserialize<List<Entry>>(json);
        }
        public static InfPackage FindUpdate(DeviceItem device, OsInfo os, Action<string> log) { return FindCandidate(device, os, log, true); }
        public static InfPackage FindForInstall(DeviceItem device, OsInfo os, Action<string> log) { return FindCandidate(device, os, log, false); }

        /// <summary>
        /// IDs are tried with hardware IDs first, then compatible IDs. The search returns on the
        /// first ID that yields a qualifying entry, so a later ID with a higher version is never
        /// considered.
        /// </summary>
        private static InfPackage FindCandidate(DeviceItem device, OsInfo os, Action<string> log, bool updatesOnly)
        {
            lock (Gate)
            {
                // Runs on the first call and afterwards only once a scheduled retry time has
                // passed; a successful load leaves nextIndexRetryUtc at default, so the index is
                // not reloaded.
                if (!updatesAttempted || (nextIndexRetryUtc != default(DateTime) && DateTime.UtcNow >= nextIndexRetryUtc))
                {
                    updatesAttempted = true; nextIndexRetryUtc = default(DateTime);
                    // Reset to empty before the download, so the lookups below find nothing if it
                    // fails.
                    updates = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
                    var map = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        using (HttpWebResponse resp = Open("hardware-updates.json"))
                        using (Stream st = resp.GetResponseStream())
                        using (MemoryStream bytes = new MemoryStream())
                        {
                            byte[] buf = new byte[65536]; int n;
                            while ((n = st.Read(buf, 0, buf.Length)) > 0)
                            {
                                // Checked before writing, so the buffer never grows past 128 MB.
                                if (bytes.Length + n > 128L * 1024 * 1024) throw new IOException("Слишком большой индекс обновлений.");
                                bytes.Write(buf, 0, n);
                            }
                            var items = ReadUpdateEntries(bytes);
                            // A null result and a list of more than 100000 entries are both
                            // treated as a bad index and take the retry path.
                            if (items == null || items.Count > 100000) throw new IOException("Неверный индекс обновлений.");
                            foreach (var item in items) foreach (string id in item.hwids ?? new string[0])
                            {
                                List<Entry> list; if (!map.TryGetValue(id, out list)) map[id] = list = new List<Entry>(); list.Add(item);
                            }
                            updates = map;
                            if (log != null) log("Индекс версий DriverBox загружен. Проверка без скачивания пакетов.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Retry the index after two minutes instead of on every check.
                        nextIndexRetryUtc = DateTime.UtcNow.AddMinutes(2);
                        if (log != null) log("Индекс версий недоступен: " + ex.Message + ". Повтор возможен через две минуты.");
                    }
                }
                Version currentVersion = new Version(0, 0);
                // For updates the installed version is the baseline and must parse, or no
                // candidate is offered. For installs the check is skipped and the baseline stays
                // 0.0, so any version above 0.0 qualifies.
                if (updatesOnly && !Version.TryParse(device.CurrentVer, out currentVersion)) return null;
                foreach (string hid in device.HardwareIds.Concat(device.CompatibleIds))
                {
                    List<Entry> same;
                    if (!updates.TryGetValue(hid, out same)) continue;
                    Entry best = null; Version bestVersion = currentVersion;
                    foreach (var item in same)
                    {
                        Version v;
                        // An entry counts only if it lists the OS architecture, has a parsable
                        // version above the current best and carries a 64-character lowercase hex
                        // INF hash. Example: installed 1.2 with entries 1.1, 1.5 and 1.3 gives
                        // 1.5.
                        if ((item.architectures ?? new string[0]).Contains(os.Arch) && Version.TryParse(item.version, out v) && v > bestVersion &&
                            Regex.IsMatch(item.inf_sha256 ?? "", "^[a-f0-9]{64}$")) { best = item; bestVersion = v; }
                    }
                    if (best != null) return new InfPackage {
                        ServerRange = best, Version = bestVersion, VersionText = best.version,
                        Architecture = os.Arch, HardwareIds = new List<string>(best.hwids), InfSha256 = best.inf_sha256,
                        SignatureStatus = "Проверка Windows перед установкой"
                    };
                }
                return null;
            }
        }
        /// <summary>
        /// Downloads the full index on first use, capped at 64 MB, and lets errors propagate to the
        /// caller. A null deserialization result is not kept, so the next call downloads again.
        /// </summary>
        private static List<Entry> Load()
        {
            lock (Gate)
            {
                if (cached != null) return cached;
                using (HttpWebResponse resp = Open("hardware-index.json"))
                using (Stream st = resp.GetResponseStream())
                using (MemoryStream bytes = new MemoryStream())
                {
                    byte[] buf = new byte[65536]; int n;
                    while ((n = st.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (bytes.Length + n > 64L * 1024 * 1024) throw new IOException("Слишком большой индекс драйверов.");
                        bytes.Write(buf, 0, n);
                    }
                    var ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
                    string json = Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
                    cached = ser.Deserialize<List<Entry>>(json);
                    return cached ?? new List<Entry>();
                }
            }
        }

        // updatesOnly requires a version newer than the installed one. An entry explicitly selected
        // by the user may be installed even if it is older.
        public static InfPackage Resolve(DeviceItem device, Action<string> log, bool updatesOnly = false, RangeDriverEntry selected = null)
        {
            // Walks matching candidates in index order and returns the first one that downloads,
            // verifies, unpacks and yields a compatible package. A failure in one candidate is
            // logged and the next is tried, while a failed index load ends the search with null.
            try
            {
                var ids = new HashSet<string>(device.HardwareIds.Concat(device.CompatibleIds), StringComparer.OrdinalIgnoreCase);
                // A user-selected entry replaces the index entirely, so Load is not called in that
                // case.
                IEnumerable<RangeDriverEntry> candidates = selected == null ? Load().Cast<RangeDriverEntry>() : new[] { selected };
                // Offer only drivers whose device IDs match this exact device; Windows still remains the
                // final decider of compatibility during installation.
                foreach (var e in candidates.Where(e => (e.hwids ?? new string[0]).Any(ids.Contains)))
                    try
                {
                    // Validate all server-supplied inputs before using them for filesystem paths or
                    // request ranges; never derive a path segment from unsanitized server text.
                    if (!Regex.IsMatch(e.sha256 ?? "", "^[a-f0-9]{64}$") || e.archive != Path.GetFileName(e.archive) ||
                        !e.archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || e.offset < 0 || e.length <= 0 ||
                        e.length > 2147483648L || e.offset > e.total - e.length) throw new IOException("Неверная запись диапазона драйвера.");
                    // The checks above also keep offset + length within total and cap length at
                    // 2^31 bytes.
                    string cacheRoot = Path.Combine(Paths.AppDir, "data", "range-drivers");
                    Directory.CreateDirectory(cacheRoot);
                    // The cache file is named only by the validated hash, so the server-supplied
                    // archive name never reaches the local path.
                    string archive = Path.Combine(cacheRoot, e.sha256 + ".7z");
                    string route = "Локальный кэш DriverBox";
                    // An existing cache file with a matching hash is reused, and route keeps its
                    // local-cache label.
                    if (!HybridDownload.SameHash(archive, e.sha256))
                    {
                        // Data goes to a side file and is moved into place only after the hash
                        // matches, so a failed or short download never replaces the cache file;
                        // the finally block removes any leftover.
                        string partial = archive + ".partial";
                        try
                        {
                            using (var resp = Open(Uri.EscapeDataString(e.archive), e.offset, e.length))
                            {
                                route = "Прямая загрузка · хранилище DriverBox";
                                device.DownloadRoute = route; if (log != null) log(route + ": " + device.Name);
                                // The reply must be 206 with an exactly matching Content-Range,
                                // which for offset 0, length 100 and total 500 is "bytes
                                // 0-99/500". A server that ignores the range and answers 200 is
                                // rejected.
                                if (resp.StatusCode != HttpStatusCode.PartialContent ||
                                    resp.Headers["Content-Range"] != "bytes " + e.offset + "-" + (e.offset + e.length - 1) + "/" + e.total)
                                    throw new IOException("Сервер не подтвердил диапазон пакета.");
                                using (Stream st = resp.GetResponseStream())
                                using (FileStream fs = File.Create(partial))
                                {
                                    byte[] buf = new byte[65536]; int n; long got = 0;
                                    var sw = System.Diagnostics.Stopwatch.StartNew();
                                    while ((n = st.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        // Stops as soon as the data would exceed the requested
                                        // length or the transfer runs past ten minutes.
                                        if (n > e.length - got || sw.Elapsed.TotalMinutes > 10) throw new IOException("Превышен размер или время загрузки.");
                                        fs.Write(buf, 0, n); got += n;
                                    }
                                    // A short body is rejected as well, so exactly length bytes
                                    // reach the hash check.
                                    if (got != e.length) throw new IOException("Неполный пакет драйвера.");
                                }
                            }
                            if (!HybridDownload.SameHash(partial, e.sha256)) throw new IOException("SHA-256 пакета не совпал.");
                            // The stale cache file is removed first because File.Move does not
                            // overwrite an existing file.
                            if (File.Exists(archive)) File.Delete(archive);
                            File.Move(partial, archive);
                        }
                        finally { if (File.Exists(partial)) File.Delete(partial); }
                    }
                    var extractRoot = Path.Combine(Paths.DriverDir, "server");
                    var packages = Catalog.RegisterFolder(ArchiveImport.Import(archive, extractRoot, log), log);
                    // For a selected entry, only packages whose INF hash equals the one in that
                    // entry are considered.
                    var selectedArchiveMatches = selected == null ? packages : packages.Where(p => p.InfSha256 == selected.inf_sha256).ToList();
                    var best = Installer.ChooseBestCompatible(selectedArchiveMatches, device, log);
                    // When no package is compatible, the search moves to the next candidate
                    // without logging a rejection.
                    if (best == null) continue;
                    // Automatic driver search must install a compatible package whose embedded version
                    // is newer; an equal or older version is skipped. An entry the user selected is
                    // not held to this.
                    if (updatesOnly && selected == null && (!Version.TryParse(device.CurrentVer, out Version currentVersion) || best.Version == null || best.Version <= currentVersion)) continue;
                    // If the driver was chosen from the index, reject any archive whose embedded INF
                    // does not carry that same version.
                    if (selected != null && best.VersionText != selected.version) throw new IOException("Версия пакета не соответствует выбранному обновлению.");
                    // Device fields and the archive path are set only after every check has
                    // passed.
                    device.Source = "Сервер DriverBox";
                    device.DownloadRoute = route;
                    best.DownloadArchive = archive;
                    return best;
                }
                catch (Exception ex)
                {
                    // Catching here keeps one bad entry from stopping the search over the
                    // remaining candidates.
                    if (log != null) log("Серверный пакет отклонён: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("Индекс серверных пакетов недоступен: " + ex.Message);
            }
            return null;
        }
    }
}
