/*
 * Loads two bundled index files: one lists official driver CABs with their SHA-256, size, URL and
 * title, and the other maps PCI or USB hardware IDs to those CABs with a date and version.
 * FindForDevice ranks the indexed packages for a device's IDs. ResolveForDevice downloads the top
 * few within one time budget and imports them, then asks the installer to choose a driver.
 * Download fetches every indexed package in parallel. Both paths go through ImportVerified, which
 * checks size, hash and INF content before saving the CAB under the driver folder and registering
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DriverBox {
static class DirectNetwork {
    /// <summary>
    /// Parsed once on first use; Lazy's default thread-safe mode caches a load failure, so every
    /// later access rethrows the same exception.
    /// </summary>
    static readonly Lazy<Dictionary<string, List<IndexedCandidate>>> Hardware = new Lazy<Dictionary<string, List<IndexedCandidate>>>(LoadHardware);

    static Dictionary<string, List<IndexedCandidate>> LoadHardware() {
        // Keys are package hashes, compared without case, so each index row can be linked back to
        // a validated package.
        var pkg = Load().ToDictionary(p => p.Sha, StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, List<IndexedCandidate>>(StringComparer.OrdinalIgnoreCase);
        using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("DriverBox.direct-network-hardware.tsv"))
        using (var reader = new StreamReader(st ?? throw new IOException("Нет индекса Hardware ID Microsoft."), Encoding.UTF8)) {
            // A header mismatch rejects the whole resource rather than guessing the format.
            if (reader.ReadLine() != "DriverBox-Microsoft-Network-Hardware-v1") throw new IOException("Неизвестный индекс Hardware ID Microsoft.");
            string row; int rows = 0;
            while ((row = reader.ReadLine()) != null) {
                var p = row.Split('\t'); Package package;
                // Any bad row aborts the whole index. Rows are capped at 100000 and must have four
                // fields and a hash already present in the package list. The ID must be 3 to 200
                // characters with no control characters and start with PCI\ or USB\.
                if (++rows > 100000 || p.Length != 4 || !pkg.TryGetValue(p[0], out package) || p[3].Length < 3 || p[3].Length > 200 || p[3].Any(char.IsControl)
                    || (!p[3].StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) && !p[3].StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Повреждён индекс Hardware ID Microsoft.");
                // An unparsable date leaves d at DateTime.MinValue, so that entry sorts after
                // every dated one.
                DateTime d; DateTime.TryParseExact(p[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
                // An unreadable version falls back to 0.0, which also ranks last among equal
                // dates.
                var candidate = new IndexedCandidate { Package = package, Date = d, Version = InfParser.ParseVersion(p[2]) ?? new Version(0, 0) };
                List<IndexedCandidate> list;
                if (!result.TryGetValue(p[3], out list)) result[p[3]] = list = new List<IndexedCandidate>();
                list.Add(candidate);
            }
        }
        if (result.Count == 0) throw new IOException("Пустой индекс Hardware ID Microsoft.");
        return result;
    }

    /// <summary>
    /// Earlier IDs count as better matches: hardware IDs come before compatible IDs, and each list
    /// keeps its own order.
    /// </summary>
    internal static List<Package> FindForDevice(IEnumerable<string> hardware, IEnumerable<string> compatible, string arch) {
        // Only x64 is indexed, so any other architecture gets no candidates.
        if (!string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase)) return new List<Package>();
        var best = new Dictionary<string, IndexedCandidate>(StringComparer.OrdinalIgnoreCase);
        int position = 0;
        // Null sequences are treated as empty. The position counter advances for every ID,
        // including null or unmatched ones.
        foreach (var id in (hardware ?? Enumerable.Empty<string>()).Concat(compatible ?? Enumerable.Empty<string>())) {
            List<IndexedCandidate> matches;
            if (id != null && Hardware.Value.TryGetValue(id, out matches)) foreach (var p in matches) {
                var candidate = new IndexedCandidate { Package = p.Package, Date = p.Date, Version = p.Version, Position = position };
                IndexedCandidate current;
                // Each package keeps only its best match. With hardware [A, B] and compatible [C],
                // a package matched at A and C keeps position 0. At equal position the newer date
                // wins, then the higher version.
                if (!best.TryGetValue(p.Package.Sha, out current) || candidate.Position < current.Position || (candidate.Position == current.Position && (candidate.Date > current.Date || (candidate.Date == current.Date && candidate.Version > current.Version)))) best[p.Package.Sha] = candidate;
            }
            position++;
        }
        // Sorting on the hash last makes the order deterministic when position, date and version
        // all tie.
        return best.Values.OrderBy(p => p.Position).ThenByDescending(p => p.Date).ThenByDescending(p => p.Version).ThenBy(p => p.Package.Sha, StringComparer.Ordinal).Select(p => p.Package).ToList();
    }

    public static InfPackage ResolveForDevice(DeviceItem device, OsInfo os, Action<string> log, Action<string, long, long> progress) {
        // Firmware-class devices are never resolved through this path.
        if (device == null || os == null || DriverSafety.IsFirmware(device.Class, device.Name, device.PrimaryId)) return null;
        // At most the three best-ranked packages are downloaded.
        var candidates = FindForDevice(device.HardwareIds, device.CompatibleIds, os.Arch).Take(3).ToList();
        if (candidates.Count == 0) return null;
        if (log != null) log("Microsoft: подходящих по Hardware ID сетевых пакетов — " + candidates.Count + "; Windows проверит совместимость.");
        var imported = new List<InfPackage>();
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DriverBox", "network-downloads");
        // One 90-second token covers all candidates together, so a slow first download reduces the
        // time left for the rest.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
        foreach (var package in candidates) {
            if (cts.IsCancellationRequested) break;
            try {
                // The progress callback also records the current route on the device.
                string file = HybridDownload.FetchBounded(package.Url, "https://api.driver-mirror.example/api/beta/drivers/files/" + package.Sha, cache, package.Sha, package.Size, (route, done, total) => { device.DownloadRoute = route; if (progress != null) progress(route, done, total); }, cts.Token, 30000);
                imported.AddRange(ImportVerified(package, file, cts.Token, log));
            } catch (OperationCanceledException) { break; } catch (Exception e) { if (log != null) log("Сетевой пакет пропущен: " + package.Title + ": " + e.Message); }
        }
        // Both ID lists are merged again because the final choice is made among the INFs that were
        // actually imported, not among the indexed rows.
        var compatible = new List<string>(device.HardwareIds); compatible.AddRange(device.CompatibleIds);
        var best = Installer.ChooseBestCompatible(new DriverPackageIndex(imported).FindMatches(compatible), device, log);
        // Only the chosen package is registered, and only then is the device's source set.
        if (best != null) { Catalog.RegisterCabs(new List<InfPackage> { best }); device.Source = "Microsoft Windows Update"; }
        return best;
    }

    public static void Validate(Package package) {
        Uri u;
        // Size must be between 1 byte and 512L << 20 = 536870912 bytes. The URL must be absolute
        // https on the default port, with no user info, query or fragment. It must be on one of
        // the two Windows Update download hosts and end in .cab.
        if (package == null || !Regex.IsMatch(package.Sha ?? "", "^[a-f0-9]{64}$") || package.Size <= 0 || package.Size > 512L << 20
            || string.IsNullOrWhiteSpace(package.Title) || !Uri.TryCreate(package.Url, UriKind.Absolute, out u)
            || u.Scheme != "https" || !u.IsDefaultPort || u.UserInfo != "" || u.Query != "" || u.Fragment != ""
            || (u.Host != "catalog.s.download.windowsupdate.com" && u.Host != "download.windowsupdate.com") || !u.AbsolutePath.EndsWith(".cab", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Неверные метаданные официального Microsoft CAB.");
    }
    /// <summary>
    /// Each row needs hash, size, URL and title. It must pass Validate and not repeat a hash.
    /// Because the count is checked before adding, the 129th row throws.
    /// </summary>
    public static List<Package> Load() { var r = new List<Package>(); var seen = new HashSet<string>(); using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("DriverBox.direct-network.tsv"))
        using (var reader = new StreamReader(st, Encoding.UTF8)) { if (reader.ReadLine() != "DriverBox-Microsoft-Network-v1") throw new IOException("Неизвестный индекс Microsoft."); string row;
            while ((row = reader.ReadLine()) != null) { var p = row.Split('\t'); long n; if (p.Length != 4 || !long.TryParse(p[1], out n)) throw new IOException("Повреждён индекс Microsoft."); var item = new Package { Sha = p[0], Size = n, Url = p[2], Title = p[3] }; Validate(item); if (!seen.Add(item.Sha) || r.Count >= 128) throw new IOException("Повтор или превышен размер индекса Microsoft."); r.Add(item); } }
        if (r.Count == 0) throw new IOException("Пустой индекс Microsoft."); return r; }
    public static Result Download(CancellationToken cancellation, Action<string, long, long> progress, Action<string> log) {
        var accepted = new List<InfPackage>(); var result = new Result(); var gate = new object();
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DriverBox", "network-downloads");
        // Three packages are processed at a time. Shared lists and counters are changed only under
        // gate.
        System.Threading.Tasks.Parallel.ForEach(Load(), new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 3 }, package => {
            if (cancellation.IsCancellationRequested) return;
            try {
                string file = HybridDownload.FetchBounded(package.Url, "https://api.driver-mirror.example/api/beta/drivers/files/" + package.Sha,
                    cache, package.Sha, package.Size, (route, done, total) => { if (progress != null) progress(package.Title + " · " + route, done, total); }, cancellation, 180000);
                // This is checked between download and import so a cancelled package is not
                // imported.
                cancellation.ThrowIfCancellationRequested();
                var packages = ImportVerified(package, file, cancellation, log);
                lock (gate) { accepted.AddRange(packages); result.Completed++; }
                if (log != null) log("Сетевой пакет проверен: " + package.Title);
            } catch (OperationCanceledException) { } catch (Exception e) { var message = package.Title + ": " + e.Message; lock (gate) result.Errors.Add(message); if (log != null) log("Пропущен сетевой пакет: " + message); }
        });
        // Registration runs once after all workers finish. Cancelled reflects the token state at
        // the end.
        Catalog.RegisterCabs(accepted); result.Cancelled = cancellation.IsCancellationRequested; return result;
    }
    static List<InfPackage> ImportVerified(Package package, string file, CancellationToken cancellation, Action<string> log) {
        // The package is validated again and the file's length and hash are checked before
        // anything is extracted.
        Validate(package); if (new FileInfo(file).Length != package.Size || !HybridDownload.SameHash(file, package.Sha)) throw new IOException("Не совпадает размер/SHA-256 CAB.");
        // A unique temporary folder keeps parallel imports apart. The finally block deletes it on
        // success and on failure.
        string tmp = Path.Combine(Path.GetTempPath(), "DriverBox-network-check-" + Guid.NewGuid().ToString("N"));
        try {
            ArchiveImport.ExtractCabTo(file, tmp, log); var imported = new List<InfPackage>();
            foreach (var infFile in Directory.GetFiles(tmp, "*.inf", SearchOption.AllDirectories)) {
                cancellation.ThrowIfCancellationRequested(); var info = InfParser.Read(infFile);
                // A single INF that is not a network-class, x64 or architecture-neutral driver
                // with hardware IDs rejects the whole CAB.
                if (info == null || !string.Equals(info.Class, "Net", StringComparison.OrdinalIgnoreCase) || info.HardwareIds.Count == 0 || (info.Architecture != "x64" && info.Architecture != "mixed-or-unspecified"))
                    throw new IOException("В набор допускаются только сетевые INF x64.");
                info.SignatureStatus = DriverSafety.VerifyInf(infFile); info.SourceUrl = package.Url; info.Sha256 = package.Sha; info.License = "https://www.catalog.update.microsoft.com/Faq.aspx"; imported.Add(info);
            }
            if (imported.Count == 0) throw new IOException("В CAB нет сетевых INF.");
            cancellation.ThrowIfCancellationRequested(); string folder = Path.Combine(Paths.DriverDir, "network"); Directory.CreateDirectory(folder); string saved = Path.Combine(folder, package.Sha + ".cab");
            // The copy goes to a .download file and is hash-checked before it replaces or becomes
            // the saved CAB. A failed copy therefore never leaves a bad file under the final name,
            // and the temporary file is always removed.
            if (!HybridDownload.SameHash(saved, package.Sha)) { string temp = saved + ".download"; try { File.Copy(file, temp, true); if (!HybridDownload.SameHash(temp, package.Sha)) throw new IOException("Не совпала локальная копия CAB."); if (File.Exists(saved)) File.Replace(temp, saved, null); else File.Move(temp, saved); } finally { if (File.Exists(temp)) File.Delete(temp); } }
            // Each INF path becomes the saved CAB path, then "::", then the INF file name,
            // pointing inside the stored archive.
            foreach (var item in imported) { item.Kind = "cab"; item.CabPath = saved; item.Folder = folder; item.Path = saved + "::" + item.FileName; }
            return imported;
        } finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
    }
    internal sealed class Package { public string Sha, Url, Title; public long Size; }
    internal sealed class Result { public int Completed; public readonly List<string> Errors = new List<string>(); public bool Cancelled; }
    internal sealed class IndexedCandidate { public Package Package; public DateTime Date; public Version Version; public int Position; }
}
}
