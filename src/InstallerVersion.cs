/*
 * Checks that an installer file matches a catalogue entry by comparing its file version and
 * SHA-256 hash. Validate throws IOException on any mismatch, and Matches turns that, a missing
 * file or an access error into false, so callers can use either style.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace DriverBox {
internal static class InstallerVersion {
    public static string Read(string path) {
        FileVersionInfo item = FileVersionInfo.GetVersionInfo(path);
        Version version = new Version(item.FileMajorPart, item.FileMinorPart, item.FileBuildPart, item.FilePrivatePart);
        return version == new Version(0, 0, 0, 0) ? PeVersionReader.Read(path) : version.ToString();
    }
    public static bool Matches(string path, string expectedVersion, string expectedSha256) {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        try {
            Validate(path, expectedVersion, expectedSha256);
            return true;
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }
    public static void Validate(string path, string expectedVersion, string expectedSha256) {
        if (!string.IsNullOrWhiteSpace(expectedVersion)) {
            Version expected, actual;
            if (!Version.TryParse(expectedVersion, out expected) || !Version.TryParse(Read(path), out actual) || actual != expected)
                throw new IOException("Версия установщика не совпала с каталогом.");
        }
        if (string.IsNullOrWhiteSpace(expectedSha256)) return;
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            // The hash is formatted as uppercase hex without dashes and compared ignoring case, so
            // a lowercase catalogue value still matches.
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), expectedSha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("Контрольная сумма установщика не совпала с каталогом.");
        }
    }
}
}
