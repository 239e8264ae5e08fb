/*
 * Downloads a package file named by its SHA-256 into a directory. It prefers a direct URL and
 * falls back to a server route when the direct try fails at the transport level. The bounded entry
 * points run FetchCore under a linked deadline token, turn their own expiry into TimeoutException
 * and pass caller cancellation through unchanged. FetchCore serializes work per target path,
 * reuses an already verified file and checks free space. It then calls Transfer, which resumes
 * from a .partial file, checks range headers and length, verifies the hash and moves the file into
 * place. IsTransportFailure decides both when the fallback runs and when Transfer retries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
namespace DriverBox {
internal static class HybridDownload {
    /// <summary>
    /// One lock object per full target path, compared case-insensitively like Windows paths, so two
    /// fetches of the same hash into one directory never write the same .partial at once. Entries
    /// are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> DownloadLocks =
        new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    /// <summary>True only when this failed body could not complete because the transport failed.
    /// Missing objects (HTTP responses) and local errors are not transport failures.</summary>
    public static bool IsTransportFailure(Exception ex) {
        // A short body, which Transfer reports this way, counts as a transport failure.
        if (ex is System.IO.EndOfStreamException) return true;
        var web = ex as WebException;
        if (web == null) return ex is TimeoutException;
        // Prefer the concrete socket cause in the inner chain over the status alone.
        if (web.Response != null) return false;
        // TLS trust failures and cancellations never count, so they never trigger a fallback or a
        // retry.
        if (web.Status == WebExceptionStatus.TrustFailure ||
            web.Status == WebExceptionStatus.SecureChannelFailure ||
            web.Status == WebExceptionStatus.RequestCanceled)
            return false;
        // The first SocketException found decides alone: the listed codes count as transport
        // failures, and any other code does not, whatever the Status says.
        for (Exception inner = web.InnerException; inner != null; inner = inner.InnerException) {
            if (inner is AuthenticationException) return false;
            var socket = inner as SocketException;
            if (socket != null) {
                return socket.SocketErrorCode == SocketError.ConnectionAborted ||
                    socket.SocketErrorCode == SocketError.ConnectionRefused ||
                    socket.SocketErrorCode == SocketError.HostNotFound ||
                    socket.SocketErrorCode == SocketError.NetworkUnreachable ||
                    socket.SocketErrorCode == SocketError.HostUnreachable ||
                    socket.SocketErrorCode == SocketError.TimedOut ||
                    socket.SocketErrorCode == SocketError.ConnectionReset;
            }
        }
        // Without a socket cause, the status alone decides.
        return web.Status == WebExceptionStatus.Timeout ||
            web.Status == WebExceptionStatus.NameResolutionFailure ||
            web.Status == WebExceptionStatus.ConnectFailure ||
            web.Status == WebExceptionStatus.ConnectionClosed ||
            web.Status == WebExceptionStatus.ReceiveFailure ||
            web.Status == WebExceptionStatus.SendFailure;
    }
    public static bool SameHash(string path, string hash) {
        return SameHashCancellable(path, hash, CancellationToken.None);
    }
    /// <summary>Verifies a file's SHA-256 while honouring cancellation.</summary>
    internal static bool SameHashCancellable(string path, string hash, CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        // A missing file or a hash that is not 64 hex digits yields false. Case is ignored both
        // here and in the final comparison.
        if (!File.Exists(path) || !Regex.IsMatch(hash ?? "", "^[a-fA-F0-9]{64}$")) return false;
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create()) {
            // Hashing 1 MiB blocks with a cancellation check between them lets large CABs be
            // interrupted.
            var buffer = new byte[1048576];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                cancellation.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, n, buffer, 0);
            }
            cancellation.ThrowIfCancellationRequested();
            sha.TransformFinalBlock(new byte[0], 0, 0);
            // BitConverter gives upper-case hyphenated hex; the hyphens are removed before a
            // case-insensitive comparison.
            return string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""),
                hash, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// No overall deadline. When a fallback exists, the direct try gets 60 seconds; otherwise it
    /// has no separate limit.
    /// </summary>
    public static string Fetch(string officialUrl, string fallbackUrl, string directory,
                               string hash, long size, Action<string, long, long> progress,
                               string extension = ".cab") {
        return FetchCore(officialUrl, fallbackUrl, directory, hash, size, progress,
            extension, CancellationToken.None, fallbackUrl == null ? 0 : 60000);
    }
    /// <summary>Bounded CAB fetch.</summary>
    public static string FetchBounded(string url, string fallback, string directory,
                               string hash, long size, Action<string, long, long> progress,
                               CancellationToken cancellation, int timeoutMilliseconds) {
        return FetchArchiveBounded(url, fallback, directory, hash, size, progress, cancellation, timeoutMilliseconds, ".cab");
    }
    /// <summary>Downloads a cancellable, time-bounded transfer without hiding caller cancellation.</summary>
    public static string FetchArchiveBounded(string url, string fallback, string directory,
                               string hash, long size, Action<string, long, long> progress,
                               CancellationToken cancellation, int timeoutMilliseconds, string extension) {
        if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
        // The linked source fires on either caller cancellation or the deadline.
        using (var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            timer.CancelAfter(timeoutMilliseconds);
            try {
                // The direct try gets half the budget, capped at 60000 ms: 180000 gives 60000, and
                // 30000 gives 15000.
                return FetchCore(url, fallback, directory, hash, size, progress, extension,
                    timer.Token,
                    // The direct attempt gets at most half the budget so the fallback route has time left.
                    fallback == null ? 0 : Math.Max(1, Math.Min(60000, timeoutMilliseconds / 2)));
            } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
                // Only a deadline-caused cancellation becomes TimeoutException. The .partial file
                // is kept so a later call resumes from it.
                throw new TimeoutException("Превышено время скачивания. Пакет пропущен; частичный файл сохранён для повторной попытки.");
            }
        }
    }
    /// <summary>
    /// Accepts only the catalog's WUA relay files route ending in a lower-case 64-hex value. It has
    /// no fallback and no split of the budget, and progress is always labelled as the server WUA
    /// route. wuaPayload raises the CAB size limit to 4 GiB.
    /// </summary>
    internal static string FetchWuaBounded(string routeUrl, string directory, string hash, long size,
                               Action<string, long, long> progress, CancellationToken cancellation,
                               int timeoutMilliseconds) {
        if (!Regex.IsMatch(routeUrl ?? "", "\\Ahttps://api\\.driver-catalog\\.example/api/beta/drivers/wua-relay/files/[a-f0-9]{64}\\z"))
            throw new IOException("Неверный зарегистрированный маршрут WUA.");
        if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
        using (var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            timer.CancelAfter(timeoutMilliseconds);
            try {
                return FetchCore(routeUrl, null, directory, hash, size,
                    (route, done, total) => { if (progress != null) progress("Сервер DriverBox · WUA", done, total); },
                    ".cab", timer.Token, 0, true);
            } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
                throw new TimeoutException("Превышено время резервной загрузки WUA. Частичный файл сохранён.");
            }
        }
    }
    /// <summary>
    /// Validates the extension, hash, size and URLs, takes the per-path lock, returns a file that
    /// already has the hash, checks free space, tries the direct URL, then tries the fallback on a
    /// transport failure. Size caps are 1 GiB for ordinary CABs, 4 GiB for WUA CABs and 64 GiB for
    /// zip, 7z and rar.
    /// </summary>
    private static string FetchCore(string officialUrl, string fallbackUrl, string directory,
                               string hash, long size, Action<string, long, long> progress,
                               string extension, CancellationToken cancellation,
                               int directTimeoutMilliseconds, bool wuaPayload = false) {
        if (extension != ".cab" && extension != ".zip" && extension != ".7z" && extension != ".rar")
            throw new IOException("Неверный тип пакета.");
        if (!Regex.IsMatch(hash ?? "", "^[a-fA-F0-9]{64}$") || size <= 0
            || size > ((extension == ".cab" ? (wuaPayload ? 4L : 1L) : 64L) * 1024L * 1024L * 1024L))
            throw new IOException("Нет проверенной суммы или размера пакета.");
        ValidateUrl(officialUrl);
        if (fallbackUrl != null) ValidateUrl(fallbackUrl);
        Directory.CreateDirectory(directory);
        // Naming the file by the lower-cased hash maps the same content to one file, whatever case
        // the caller used.
        string target = Path.Combine(directory, hash.ToLowerInvariant() + extension);
        object gate = DownloadLocks.GetOrAdd(Path.GetFullPath(target), _ => new object());
        // locked records whether the lock was taken, so finally releases only a lock this call
        // owns.
        bool locked = false;
        // Polls for the lock every 100 ms, so a waiting caller can still be cancelled.
        try {
            while (!(locked = Monitor.TryEnter(gate, 100))) cancellation.ThrowIfCancellationRequested();
            cancellation.ThrowIfCancellationRequested();
            // Checked after taking the lock, because a concurrent fetch of the same hash may have
            // just finished.
            if (SameHashCancellable(target, hash, cancellation)) {
                if (progress != null) progress("Локальный кэш", size, size);
                return target;
            }
            string partial = target + ".partial";
            long done = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // An oversized partial is counted as empty here; Transfer deletes it and restarts.
            if (done > size) done = 0;
            // Example: a 100 MiB package with 40 MiB already in .partial needs 60 MiB plus 1 MiB
            // of headroom.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory)));
            // Reuse the partial bytes and require free space only for the remainder.
            if (drive.AvailableFreeSpace < (size - done) + 1048576)
                throw new IOException("Недостаточно места для проверенной загрузки.");
            try {
                // Skip the direct route when the connectivity check found Microsoft unavailable.
                if (fallbackUrl != null && DownloadConnectivity.MicrosoftUnavailable(officialUrl))
                    throw new TimeoutException("Microsoft недоступен по проверке соединения при запуске.");
                // Without a fallback, or with no direct limit, the direct transfer runs under the
                // outer token alone.
                if (fallbackUrl == null || directTimeoutMilliseconds <= 0)
                    Transfer(officialUrl, target, hash, size, "Прямая загрузка", progress, cancellation);
                else using (var direct = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                    // When only this inner deadline fires, the cancellation becomes
                    // TimeoutException. IsTransportFailure accepts it, so the fallback runs.
                    direct.CancelAfter(directTimeoutMilliseconds);
                    try {
                        Transfer(officialUrl, target, hash, size, "Прямая загрузка", progress,
                            direct.Token);
                    } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested
                        && direct.IsCancellationRequested) {
                        throw new TimeoutException("Прямой источник не завершил загрузку в отведённое время. Используется разрешённый серверный маршрут.");
                    }
                }
            } catch (Exception ex) {
                // Caller or overall cancellation takes priority over any fallback.
                cancellation.ThrowIfCancellationRequested();
                // Non-transport errors such as a SHA mismatch or an HTTP error response are
                // rethrown without trying the fallback.
                if (fallbackUrl == null || !IsTransportFailure(ex)) throw;
                // When the fallback is the files route for this hash and MicrosoftTunnel accepts
                // the direct URL, MicrosoftTunnel.Transfer runs instead of a plain transfer from
                // the server.
                if (fallbackUrl == HybridCatalog.Api + "/files/" + hash && MicrosoftTunnel.Eligible(officialUrl, hash, size))
                    MicrosoftTunnel.Transfer(officialUrl, target, hash, size, progress, cancellation);
                else Transfer(fallbackUrl, target, hash, size, "Сервер DriverBox", progress, cancellation);
            }
            return target;
        } finally { if (locked) Monitor.Exit(gate); }
    }
    /// <summary>
    /// Applies the same HTTPS, default-port, no-user-info and no-fragment rule as AllowedDownload,
    /// but does not restrict the host. Failure throws IOException.
    /// </summary>
    internal static void ValidateUrl(string url) {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https"
            || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            throw new IOException("Разрешён только HTTPS без перенаправления на произвольные адреса.");
    }
    /// <summary>
    /// Makes up to two attempts. Each starts from the current .partial length, requests the rest
    /// with a Range header and appends it, then verifies the hash and moves the file into place. A
    /// second attempt happens only after a transport failure or a truncated body.
    /// </summary>
    private static void Transfer(string url, string target, string hash, long size,
                                 string route, Action<string, long, long> progress,
                                 CancellationToken cancellation) {
        string partial = target + ".partial";
        for (int attempt = 0; attempt < 2; attempt++) try {
            cancellation.ThrowIfCancellationRequested();
        long done = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial longer than the expected size is stale and is discarded.
        if (done > size) { File.Delete(partial); done = 0; }
        // A partial already at full size skips the request and goes straight to hash verification.
        if (done != size) {
            // Adds TLS 1.2 to the process-wide enabled protocols without removing others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            // With redirects off, only the validated URL's host is contacted.
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 30000;
            // No decompression, so the byte counts match Content-Length and the hash covers the
            // raw bytes.
            request.AutomaticDecompression = DecompressionMethods.None;
            // Requests from offset done to the end.
            if (done > 0) request.AddRange(done);
            using (var cancellationRegistration = cancellation.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse()) {
                // A 200 means the server ignored the range, so the file is rewritten from scratch.
                // A 206 is accepted only for a resume and must carry Content-Range "bytes
                // done-N/size" with any end value. Example: done 1000 and size 5000 require "bytes
                // 1000-N/5000".
                if (response.StatusCode == HttpStatusCode.OK) done = 0;
                else if (response.StatusCode != HttpStatusCode.PartialContent || done == 0 ||
                    !Regex.IsMatch(response.Headers["Content-Range"] ?? "",
                    "^bytes " + done + "-\\d+/" + size + "$"))
                    throw new IOException("Некорректный ответ возобновления загрузки.");
                // The body must be exactly the missing remainder: 4000 bytes in that example.
                if (response.ContentLength != size - done)
                    throw new IOException("Размер пакета отличается от каталога.");
                // FileMode.Create truncates the partial when restarting from zero.
                using (var stream = response.GetResponseStream())
                using (var file = new FileStream(partial, done == 0 ?
                        FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[65536];
                    while (true) {
                        cancellation.ThrowIfCancellationRequested();
                        int read;
                        try {
                            // Each read gets a fresh 30-second deadline that aborts the request. A
                            // stalled read becomes TimeoutException, while outer cancellation
                            // propagates unchanged.
                            using (var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                            using (var readRegistration = readCancellation.Token.Register(request.Abort)) {
                                readCancellation.CancelAfter(30000);
                                try {
                                    read = stream.ReadAsync(buffer, 0, buffer.Length,
                                        readCancellation.Token).GetAwaiter().GetResult();
                                } catch (Exception) when (readCancellation.IsCancellationRequested &&
                                    !cancellation.IsCancellationRequested) {
                                    throw new TimeoutException("Источник не передаёт данные 30 секунд.");
                                }
                            }
                        } catch (IOException ex) {
                            // Network read errors are rewrapped as a ReceiveFailure WebException
                            // with no response. IsTransportFailure then counts them as transport
                            // failures unless an inner socket error code says otherwise.
                            throw new WebException("Network read interrupted", ex,
                                WebExceptionStatus.ReceiveFailure, null);
                        }
                        if (read == 0) break;
                        // Guards against a server sending more than the catalog size.
                        if (file.Length + read > size) throw new IOException("Превышен ожидаемый размер.");
                        file.Write(buffer, 0, read);
                        if (progress != null) progress(route, file.Length, size);
                    }
                    // A short body raises EndOfStreamException, which allows a retry or the
                    // fallback.
                    if (file.Length != size) throw new EndOfStreamException("Пакет загружен не полностью.");
                }
            }
        }
        // A mismatch deletes the partial, so no later attempt resumes from bad bytes.
        if (!SameHashCancellable(partial, hash, cancellation)) {
            File.Delete(partial); throw new IOException("SHA-256 не совпадает. Пакет удалён.");
        }
        // Do not pre-delete the old file until the replacement has already passed
        // SHA-256; then move that temp into place.
        if (File.Exists(target)) File.Replace(partial, target, null); else File.Move(partial, target);
        // Leaves the retry loop after a successful move.
        break;
        } catch (Exception ex) {
            // A TLS policy failure may be wrapped by the web stack.  It is not
            // a route outage and is never retried.
            var web = ex as WebException;
            // HTTP error responses such as 404 or 416 are also rethrown without a retry.
            if (web != null) {
                if (web.Response != null || web.Status == WebExceptionStatus.TrustFailure
                    || web.Status == WebExceptionStatus.SecureChannelFailure) throw;
            }
            for (Exception trust = ex; trust != null; trust = trust.InnerException)
                if (trust is AuthenticationException) throw;
            cancellation.ThrowIfCancellationRequested();
            // The second attempt's failure is always final; the first attempt is retried only for
            // transport failures.
            if (attempt == 1 || (!IsTransportFailure(ex) && !(ex is EndOfStreamException))) throw;
        }
    }
}
}
