/*
 * Queries the online catalog for packages that fit a device and turns the first acceptable one
 * into a registered driver package. Search builds a query from architecture, build, maker, model
 * and up to 32 hardware and 32 compatible IDs. It reads a bounded JSON reply and keeps only the
 * packages Compatible accepts. Resolve filters those through AllowedSource and AllowedDownload,
 * picks the direct or server route, downloads through HybridDownload.FetchBounded, extracts the
 * INFs and registers them under a shared lock. Catalog and transport failures are logged and
 * become an empty result or a skipped candidate, so the caller's other search paths keep running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace DriverBox {
internal static class HybridCatalog {
    /// <summary>
    /// Base address for every catalog call; AllowedDownload and Resolve also require server routes
    /// to equal Api + "/files/" + sha256 exactly.
    /// </summary>
    internal const string Api = "https://api.driver-catalog.example/api/beta/drivers";
    /// <summary>
    /// Tells the catalog that the package with this SHA-256 was acquired or is wanted. The hash is
    /// lower-cased first, so an upper-case 64-digit hex value passes; null or any other shape
    /// throws IOException before any request is built. Redirects are off, and the 5-second limits
    /// keep the call from stalling the download loop. Errors propagate, and Resolve catches the
    /// expected kinds.
    /// </summary>
    private static void NotifyAcquisition(string sha) {
        sha = sha == null ? null : sha.ToLowerInvariant();
        if (!Regex.IsMatch(sha ?? "", "^[a-f0-9]{64}$")) throw new IOException("Invalid package identity");
        var r = (HttpWebRequest)WebRequest.Create(Api + "/acquired/" + sha);
        r.Method = "POST"; r.ContentType = "application/json";
        r.Timeout = r.ReadWriteTimeout = 5000; r.AllowAutoRedirect = false;
        // ContentLength is fixed to match the two-byte body written next; HttpWebRequest rejects a
        // body whose length differs from the declared one.
        r.ContentLength = 2;
        using (var s = r.GetRequestStream()) s.Write(new byte[] { 123, 125 }, 0, 2);
        // The response is only disposed; a non-success status surfaces as WebException from
        // GetResponse.
        using (r.GetResponse()) { }
    }
    /// <summary>
    /// Input that does not parse as a Guid is dropped silently. The parsed value is re-rendered
    /// with ToString, so only canonical lower-case hyphenated text reaches the URL. Only
    /// WebException is swallowed.
    /// </summary>
    public static void ReportWindowsUpdate(string id) {
        try {
            Guid g;
            if (!Guid.TryParse(id, out g)) return;
            var r = (HttpWebRequest)WebRequest.Create(Api + "/discovered/" + g.ToString());
            r.Method = "POST"; r.ContentType = "application/json";
            r.Timeout = r.ReadWriteTimeout = 5000; r.AllowAutoRedirect = false;
            r.ContentLength = 2;
            using (var s = r.GetRequestStream()) {
                byte[] b = Encoding.UTF8.GetBytes("{}");
                s.Write(b, 0, b.Length);
            }
            using (r.GetResponse()) { }
        } catch (WebException) {
            // Reporting is best-effort and must never block installation.
        }
    }
    /// <summary>
    /// One catalog entry as JavaScriptSerializer maps it; property names follow the JSON keys,
    /// hence the lower-case underscore style. Missing keys leave strings null, numbers zero and
    /// flags false.
    /// </summary>
    internal sealed class Package {
        public string sha256 { get; set; } public string url { get; set; }
        public string server_url { get; set; }
        public string provider { get; set; } public string version { get; set; }
        public string date { get; set; } public string source { get; set; }
        public string source_id { get; set; }
        public string delivery { get; set; }
        public string arch { get; set; } public string oem { get; set; }
        public string model { get; set; } public string license_url { get; set; }
        public string status { get; set; } public long size { get; set; }
        public int min_build { get; set; } public int max_build { get; set; }
        public string[] hwids { get; set; } public string[] compatible_ids { get; set; }
        public bool cached { get; set; } public bool cache_allowed { get; set; }
    }
    /// <summary>
    /// Rejects a package unless these conditions all hold: the architecture matches exactly,
    /// min_build is positive, the OS build lies between min_build and max_build (a max_build of 0
    /// means no upper bound), and any non-blank oem or model equals the machine's value, ignoring
    /// case. It then succeeds when any package hardware or compatible ID is in the device's ID set.
    /// Example: build 19045 with min 17763 and max 0 passes; with max 19044 it fails.
    /// </summary>
    public static bool Compatible(Package p, DeviceItem device, OsInfo os, MachineInfo machine) {
        if (p == null || os == null || device == null || p.arch != os.Arch || p.min_build <= 0
            || os.Build < p.min_build || (p.max_build > 0 && os.Build > p.max_build)
            || (p.oem != "" && !string.IsNullOrWhiteSpace(p.oem)
                && !string.Equals(p.oem, machine.Manufacturer, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(p.model)
                && !string.Equals(p.model, machine.Model, StringComparison.OrdinalIgnoreCase)))
            return false;
        // Device IDs are pooled case-insensitively, so a package hwid may match a device
        // compatible ID and the reverse.
        var ids = new HashSet<string>(device.HardwareIds.Concat(device.CompatibleIds), StringComparer.OrdinalIgnoreCase);
        return (p.hwids ?? new string[0]).Concat(p.compatible_ids ?? new string[0]).Any(ids.Contains);
    }
    private sealed class IndexedMatch { public string inf_sha256 { get; set; } }
    /// <summary>
    /// Top-level reply; packages are filtered and returned, while indexed_matches is only counted
    /// for the log.
    /// </summary>
    private sealed class Result {
        public List<Package> packages { get; set; }
        public List<IndexedMatch> indexed_matches { get; set; }
    }
    /// <summary>
    /// Handled network, timeout, size, decoding and parsing failures are logged and yield an empty
    /// list instead of an exception.
    /// </summary>
    public static List<Package> Search(DeviceItem device, OsInfo os,
                                       MachineInfo machine, Action<string> log) {
        // Reset first, so a failed call does not leave the count from a previous search.
        device.ServerIndexedMatches = 0;
        string q = "?arch=" + Uri.EscapeDataString(os.Arch) + "&build=" + os.Build
            + "&maker=" + Uri.EscapeDataString(machine.Manufacturer ?? "")
            + "&model=" + Uri.EscapeDataString(machine.Model ?? "");
        // At most 32 IDs of each kind are sent, bounding the query length; Compatible still checks
        // against the full device lists.
        foreach (string h in device.HardwareIds.Take(32))
            q += "&hwid=" + Uri.EscapeDataString(h);
        foreach (string h in device.CompatibleIds.Take(32))
            q += "&compatible=" + Uri.EscapeDataString(h);
        try {
            var request = (HttpWebRequest)WebRequest.Create(Api + "/search" + q);
            request.Timeout = request.ReadWriteTimeout = 15000;
            request.AllowAutoRedirect = false;
            // Request.Timeout covers the connection and headers. The 15-second token aborts the
            // request and also cancels the body read, so the whole exchange is bounded. Expiry
            // surfaces either as OperationCanceledException from the read or as WebException after
            // Abort.
            using (var cancellation = new CancellationTokenSource(15000))
            using (cancellation.Token.Register(request.Abort))
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream()) {
                string body = ReadCatalogResponseCore(stream, cancellation.Token);
                // MaxJsonLength equals the reader's 4 MiB byte cap, and a UTF-8 string never has
                // more characters than bytes.
                var r = new JavaScriptSerializer {
                    MaxJsonLength = 4194304,
                }.Deserialize<Result>(body);
                // The result is null when the body is a JSON null, so the count falls back to 0.
                device.ServerIndexedMatches = r?.indexed_matches?.Count ?? 0;
                if (device.ServerIndexedMatches > 0 && log != null)
                    log("Онлайн-индекс папки сервера: совпадений Hardware ID — "
                        + device.ServerIndexedMatches + ". Индексация не означает подтверждение подписи и совместимости.");
                // Packages are filtered again on the client, whatever the server matched.
                return (r?.packages ?? new List<Package>()).Where(p =>
                    Compatible(p, device, os, machine)).ToList();
            }
        } catch (WebException ex) {
            // Missing or undeployed catalog must not prevent the existing
            // Microsoft search from remaining the foundation.
            if (log != null) log("Серверный каталог недоступен: " + ex.Message);
            return new List<Package>();
        } catch (OperationCanceledException) {
            if (log != null) log("Истекло время ответа серверного каталога. Продолжаю поиск Microsoft.");
            return new List<Package>();
        } catch (Exception ex) when (ex is IOException || ex is DecoderFallbackException || ex is InvalidOperationException
                || ex is ArgumentException || ex is FormatException) {
            if (log != null) log("Ответ серверного каталога отклонён: " + ex.Message + ". Продолжаю поиск Microsoft.");
            return new List<Package>();
        }
    }
    /// <summary>
    /// Same bounded read without a deadline.
    /// </summary>
    internal static string ReadCatalogResponse(Stream input) {
        return ReadCatalogResponseCore(input, CancellationToken.None);
    }
    /// <summary>
    /// Reads the stream in 64 KiB chunks into memory and decodes it as strict UTF-8. The throwing
    /// decoder turns malformed bytes into DecoderFallbackException instead of replacement
    /// characters.
    /// </summary>
    private static string ReadCatalogResponseCore(Stream input, CancellationToken cancellation) {
        // Reads at most 4 MiB and strips a UTF-8 BOM.
        const int limit = 4194304;
        using (var ms = new MemoryStream()) {
            var chunk = new byte[65536];
            int read;
            while ((read = input.ReadAsync(chunk, 0, chunk.Length, cancellation).GetAwaiter().GetResult()) > 0) {
                // Comparing with the remaining room keeps the test exact: a reply of exactly 4 MiB
                // is accepted. With 4 MiB minus 10 bytes buffered, the next 64 KiB chunk throws
                // before it is written.
                if (read > (long)limit - ms.Length)
                    throw new IOException("Слишком большой ответ каталога.");
                ms.Write(chunk, 0, read);
            }
            // Catches a cancellation that raced with the final zero-length read.
            cancellation.ThrowIfCancellationRequested();
            // GetBuffer exposes the internal array, which may be longer than the data, so the
            // length comes from ms.Length.
            var all = ms.GetBuffer();
            int length = (int)ms.Length;
            int start = length >= 3 && all[0] == 0xef && all[1] == 0xbb && all[2] == 0xbf ? 3 : 0;
            return new UTF8Encoding(false, true).GetString(all, start, length - start);
        }
    }
    /// <summary>
    /// Every url must be absolute HTTPS on the default port, with no user info or fragment. A
    /// verified-cache-only package then passes only if it is cached, allowed and verified, has a
    /// lower-case 64-hex sha256, and both url and server_url equal the files route for that hash;
    /// this branch ignores microsoftOnly. Otherwise any such HTTPS URL passes unless microsoftOnly
    /// is set.
    /// </summary>
    internal static bool AllowedDownload(Package package, bool microsoftOnly) {
        if (package == null) return false;
        Uri uri; if (!Uri.TryCreate(package.url, UriKind.Absolute, out uri) || uri.Scheme != "https"
            || !uri.IsDefaultPort || uri.UserInfo != "" || uri.Fragment != "") return false;
        if (package.delivery == "verified-cache-only")
            return package.cached && package.cache_allowed && package.status == "verified"
                && Regex.IsMatch(package.sha256 ?? "", "^[a-f0-9]{64}$")
                && package.url == Api + "/files/" + package.sha256
                && package.server_url == package.url;
        if (!microsoftOnly) return true;
        // Only official Microsoft CABs without a query string are accepted.
        return (uri.Host == "catalog.s.download.windowsupdate.com"
                || uri.Host == "download.windowsupdate.com"
                || uri.Host == "download.microsoft.com")
            && uri.Query == "" && uri.AbsolutePath.EndsWith(".cab", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// With microsoftOnly off, every non-null package passes. With it on, the source must be tagged
    /// as Microsoft, or the package must be a verified server-cached copy.
    /// </summary>
    internal static bool AllowedSource(Package p, bool microsoftOnly) {
        return p != null && (!microsoftOnly || p.source_id == "microsoft" || p.source == "microsoft"
            || p.source == "Microsoft Windows Update"
            || (p.delivery == "verified-cache-only" && p.cached && p.cache_allowed && p.status == "verified"));
    }
    /// <summary>
    /// Serializes Catalog.RegisterCabs across concurrent Resolve calls.
    /// </summary>
    private static readonly object RegistryGate = new object();
    /// <summary>
    /// Tries candidates in the order Search returned them. It returns the best INF from the first
    /// candidate that downloads, verifies and contains one of the device's IDs. It returns null if
    /// none does or the device is firmware. Any failure inside a candidate is logged, and the loop
    /// moves on.
    /// </summary>
    public static InfPackage Resolve(DeviceItem device, OsInfo os,
                                     MachineInfo machine, Action<string> log,
                                     Func<Package, bool> chooseCache,
                                     Action<string, long, long> progress,
                                     bool microsoftOnly = false, bool serverOnly = false) {
        if (device == null || DriverSafety.IsFirmware(device.Class, device.Name, device.PrimaryId)) return null;
        foreach (Package p in Search(device, os, machine, log).Where(p => AllowedSource(p, microsoftOnly))) {
            // serverOnly keeps only packages the catalog holds as verified cached copies.
            if (serverOnly && (!p.cached || !p.cache_allowed || p.status != "verified")) continue;
            try {
                if (!AllowedDownload(p, microsoftOnly)) throw new IOException("Адрес пакета не соответствует разрешённому источнику.");
                HybridDownload.ValidateUrl(p.url);
                string cache = null;
                // A server route exists only for verified cached packages and must be exactly the
                // files route for this hash.
                if (p.cached && p.cache_allowed && p.status == "verified") {
                    if (p.server_url != Api + "/files/" + p.sha256)
                        throw new IOException("Неверный шлюз пакета.");
                    cache = p.server_url;
                }
                bool serverRequired = p.delivery == "verified-cache-only";
                if (serverRequired && (cache == null || p.url != cache)) throw new IOException("Серверный пакет не прошёл проверку или имеет неверный адрес.");
                // Verified-cache-only packages always use the server. Others use it only when a
                // server copy exists and chooseCache approves. When the direct url is used, the
                // server copy is passed as the fallback.
                bool useCache = serverRequired || (cache != null && chooseCache != null && chooseCache(p));
                string file = HybridDownload.FetchBounded(
                    useCache ? cache : p.url, useCache ? null : cache,
                    Paths.DownloadCabsDir(), p.sha256, p.size,
                    (route, done, total) => { device.DownloadRoute = useCache ? "Сервер DriverBox" : route;
                        if (progress != null) progress(device.DownloadRoute, done, total); },
                    CancellationToken.None, 180000);
                ArchiveImport.SaveScope(file, p);
                var packages = ArchiveImport.ReadInfsFromCab(file, log);
                var wanted = device.HardwareIds.Concat(device.CompatibleIds).ToList();
                // A package with no INF matching the device is rejected, so nothing unrelated is
                // registered.
                var best = new DriverPackageIndex(packages).FindBest(wanted);
                if (best == null) throw new IOException("Загруженный пакет не содержит ID устройства.");
                ArchiveImport.ApplyScope(p, packages);
                foreach (InfPackage item in packages)
                    item.SignatureStatus = "Проверка перед установкой Windows";
                lock (RegistryGate)
                    Catalog.RegisterCabs(packages);
                device.Source = p.source;
                // The acquisition notice is sent only after registration, and its failure does not
                // undo the result.
                try { NotifyAcquisition(p.sha256); }
                catch (Exception ex) when (ex is WebException || ex is IOException || ex is ArgumentException || ex is InvalidOperationException) {
                    if (log != null) log("Регистрация скачивания отложена: " + ex.Message);
                }
                return best;
            } catch (Exception ex) {
                // Only cache_allowed packages and only transport failures trigger the notice; hash
                // mismatches, bad routes or missing IDs just reject the candidate.
                if (p.cache_allowed && HybridDownload.IsTransportFailure(ex)) try {
                    // A transport failure asks the server to fetch the package for a later attempt.
                    NotifyAcquisition(p.sha256);
                    if (log != null) log("Запрошено серверное получение зарегистрированного пакета. До завершения проверки он останется в карантине; повторите загрузку позже.");
                } catch (Exception notifyFailure) when (notifyFailure is WebException || notifyFailure is IOException
                    || notifyFailure is ArgumentException || notifyFailure is InvalidOperationException) {
                    if (log != null) log("Серверный маршрут недоступен: " + notifyFailure.Message);
                }
                if (log != null) log("Кандидат отклонён: " + ex.Message);
            }
        }
        return null;
    }
}
}
