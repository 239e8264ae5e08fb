/*
 * Runs the --verify-collection check on one cabinet and unpacks it into a private temp folder.
 * Every INF it contains must be a known non-firmware driver, and each of its other files must
 * verify through SignTool against one of its catalogs. Only then is a receipt written, keyed with
 * an HMAC, that lists the packages. Any failed check throws, so no receipt is written for a
 * failing cabinet. The finally block deletes the temp folder and zeroes the key bytes whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DriverBox
{
    internal static class CollectionVerifier
    {
        public static int Run(string[] args)
        {
            if (args.Length != 6) throw new ArgumentException("--verify-collection CAB KEY_FILE RECEIPT ARCH SIGNTOOL_PATH");
            string cab = Path.GetFullPath(args[1]);
            byte[] signingKey = File.ReadAllBytes(args[2]);
            string receipt = Path.GetFullPath(args[3]), requestedArch = args[4], signTool = Path.GetFullPath(args[5]);
            // The key must be at least 32 bytes, the architecture must be one of three literal
            // values and the SignTool path must exist.
            if (signingKey.Length < 32 || (requestedArch != "x64" && requestedArch != "x86" && requestedArch != "arm64") || !File.Exists(signTool)) throw new IOException("Нужны ключ проверяющего узла и SignTool из официального Windows SDK.");
            string root = Path.Combine(Path.GetTempPath(), "DriverBox-verifier-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Validate runs first, so an unsafe cabinet throws before ExtractCabTo is called.
                CabSafety.Validate(cab);
                ArchiveImport.ExtractCabTo(cab, root, null);
                var packages = new List<object>(); var verified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string inf in Directory.GetFiles(root, "*.inf", SearchOption.AllDirectories))
                {
                    var package = InfParser.Read(inf);
                    if (package == null || package.HardwareIds.Count == 0 || DriverSafety.IsFirmware(package.Class, inf, "")) throw new IOException("Неизвестный INF или firmware.");
                    DriverSafety.VerifyInf(inf);
                    // Catalogs are searched recursively under the INF's own folder.
                    string dir = Path.GetDirectoryName(inf); string[] cats = Directory.GetFiles(dir, "*.cat", SearchOption.AllDirectories);
                    if (cats.Length == 0) throw new IOException("Нет CAT.");
                    // Every non-catalog file under the folder is checked, including the INF
                    // itself. A file passes as soon as one catalog verifies it, which means
                    // SignTool exited with code 0.
                    foreach (string payload in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        if (!Path.GetExtension(payload).Equals(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            bool ok = false;
                            foreach (string catalog in cats)
                            {
                                var start = new ProcessStartInfo(signTool, "verify /kp /v /c \"" + catalog + "\" \"" + payload + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                                using (var p = Process.Start(start))
                                {
                                    // Both output streams are drained asynchronously so the child
                                    // cannot block on a full pipe while WaitForExit is pending.
                                    // The text is then discarded.
                                    var stdout = p.StandardOutput.ReadToEndAsync(); var stderr = p.StandardError.ReadToEndAsync();
                                    // The wait is 120000 ms, two minutes. A hung SignTool is
                                    // killed and the whole run fails.
                                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch {} throw new IOException("SignTool timeout."); }
                                    stdout.GetAwaiter().GetResult(); stderr.GetAwaiter().GetResult();
                                    if (p.ExitCode == 0) { ok = true; break; }
                                }
                            }
                            if (!ok) throw new IOException("Kernel-подпись/принадлежность CAT не подтверждены: " + Path.GetFileName(payload));
                            verified.Add(payload);
                        }
                    // The architecture is checked only after the signatures pass. An INF marked
                    // "mixed-or-unspecified" is accepted for any requested architecture.
                    if (package.Architecture != "mixed-or-unspecified" && package.Architecture != requestedArch) throw new IOException("Архитектура INF не соответствует проверяемому пакету.");
                    // packageId is the INF path relative to root with forward slashes. The +1
                    // skips the separator, so root\sub\a.inf becomes "sub/a.inf".
                    packages.Add(new { packageId = inf.Substring(root.Length + 1).Replace('\\', '/'), infSha256 = Digest(inf), signed = true, @class = package.Class, architecture = requestedArch, hardwareIds = package.HardwareIds, knownBrokenHardwareIds = new string[0], driverVersion = package.VersionText });
                }
                if (packages.Count == 0) throw new IOException("Нет INF для проверки.");
                // A member outside every INF folder was checked by no catalog, so it fails the cabinet.
                foreach (string member in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    if (!verified.Contains(member) && !Path.GetExtension(member).Equals(".cat", StringComparison.OrdinalIgnoreCase)) throw new IOException("Kernel-подпись/принадлежность CAT не подтверждены: " + Path.GetFileName(member));
                // The 8388608-character limit applies to the serialized output; a larger receipt
                // throws.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 8388608 };
                var evidence = new { peerSha256 = Digest(cab), operatingSystem = "Windows", method = "signtool-kernel-all-members-v1", status = "passed", checkedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), verifier = "DriverBox isolated Windows verifier", packages };
                var body = Encoding.UTF8.GetBytes(serializer.Serialize(evidence));
                // The MAC covers the exact UTF-8 body bytes, which are stored as base64, so a
                // reader can recompute it without re-serializing. The MAC is lowercase hex and the
                // file is written without a BOM.
                using (var hmac = new HMACSHA256(signingKey)) File.WriteAllText(receipt, serializer.Serialize(new { payload = Convert.ToBase64String(body), mac = BitConverter.ToString(hmac.ComputeHash(body)).Replace("-", "").ToLowerInvariant() }), new UTF8Encoding(false));
                return 0;
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); Array.Clear(signingKey, 0, signingKey.Length); }
        }
        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters.
        /// </summary>
        private static string Digest(string file) { using (var fs = File.OpenRead(file)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
    }
}
