/*
 * Checks a cabinet archive's raw bytes before anything unpacks it. Validate reads the fixed header
 * and rejects multi-volume or out-of-range cabinets. Any bytes past the declared cabinet size go
 * to ValidateSignatureTrailer, and then every file-table entry's name is checked with
 * SafeRelative. All steps share one BinaryReader and set the stream position before they read. Any
 * violation throws IOException; a clean pass returns the sum of the declared uncompressed file
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DriverBox
{
    internal static class CabSafety
    {
        public static long Validate(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var br = new BinaryReader(fs))
            {
                if (fs.Length < 36 || br.ReadUInt32() != 0x4643534D) throw new IOException("Некорректный CAB.");
                // The header fields are read at fixed offsets: the cabinet size at 8, the
                // file-table offset at 16, then the file count and flags at 28.
                fs.Position = 8; uint cabSize = br.ReadUInt32(); fs.Position = 16; uint filesOffset = br.ReadUInt32();
                fs.Position = 28; ushort fileCount = br.ReadUInt16(); ushort flags = br.ReadUInt16();
                // Flag bits 0 and 1 must be clear, which rejects multi-volume cabinets. Bit 2 is
                // the only other bit allowed. The file table must start after the 36-byte header
                // and inside the declared size.
                if (cabSize < 36 || cabSize > fs.Length || filesOffset < 36 || filesOffset >= cabSize || fileCount > 10000 || (flags & 3) != 0 || (flags & ~7) != 0)
                    throw new IOException("Недопустимый размер или многотомный CAB.");
                // Extra bytes after the declared size are accepted only as a well-formed signature
                // trailer.
                if (cabSize != fs.Length)
                    ValidateSignatureTrailer(br, cabSize, filesOffset, flags);
                fs.Position = filesOffset; long total = 0;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < fileCount; i++)
                {
                    if (fs.Position + 16 > cabSize) throw new IOException("Таблица файлов вне данных CAB.");
                    // Each entry starts with 16 fixed bytes. The first uint is added to the
                    // running size total and the last ushort holds the attributes; the other
                    // fields are skipped.
                    total += br.ReadUInt32(); br.ReadUInt32(); br.ReadUInt16(); br.ReadUInt16(); br.ReadUInt16(); ushort attr = br.ReadUInt16();
                    var raw = new List<byte>();
                    byte b;
                    // The name is read byte by byte up to its NUL terminator. It may not run past
                    // cabSize or exceed 1024 bytes.
                    do { if (fs.Position >= cabSize) throw new IOException("Имя файла вне данных CAB."); b = br.ReadByte(); if (b != 0 && raw.Count >= 1024) throw new IOException("Слишком длинное имя в CAB."); if (b != 0) raw.Add(b); } while (b != 0);
                    // If attribute bit 0x80 is set, the name is decoded as strict UTF-8, which
                    // throws on invalid bytes. Otherwise it uses code page 1252. Backslashes
                    // become slashes so that SafeRelative and the duplicate set see one form.
                    string name = ((attr & 0x80) != 0 ? new UTF8Encoding(false, true) : Encoding.GetEncoding(1252)).GetString(raw.ToArray()).Replace('\\', '/');
                    // The limit is 2 GiB and is checked after each addition. Because total is a
                    // long, 10000 entries of up to 4 GiB each cannot overflow it. Duplicates are
                    // compared case-insensitively, so "A.inf" and "a.inf" collide.
                    if (total > 2147483648 || !SafeRelative(name) || !seen.Add(name)) throw new IOException("Опасный путь, дубликат или слишком большой CAB.");
                }
                return total;
            }
        }

        private static void ValidateSignatureTrailer(BinaryReader reader, uint cabinetSize, uint filesOffset, ushort flags)
        {
            Stream stream = reader.BaseStream;
            // A trailer needs flag bit 2 and room for the 24 bytes of extra header fields read
            // below.
            if ((flags & 4) == 0 || cabinetSize < 60 || filesOffset < 60) throw new IOException("Неописанные данные после CAB.");
            stream.Position = 36;
            if (reader.ReadUInt32() != 20 || reader.ReadUInt32() != 0x00100000)
                throw new IOException("Неизвестный заголовок подписи CAB.");
            uint offset = reader.ReadUInt32(), length = reader.ReadUInt32();
            // The signature must start exactly where the cabinet ends and must run to the end of
            // the file.
            if (offset != cabinetSize || length < 16 || length > 16777216 || (long)offset + length != stream.Length)
                throw new IOException("Неверные границы подписи CAB.");
            stream.Position = offset;
            if (reader.ReadByte() != 0x30) throw new IOException("Нет PKCS#7 в CAB.");
            // This is the DER length byte. Below 128 it is the length itself. Otherwise its low
            // bits give a count of big-endian length bytes; for example, 0x82 0x01 0x2C gives 300.
            int lengthHead = reader.ReadByte();
            long contentLength;
            if (lengthHead < 128) contentLength = lengthHead;
            else
            {
                int bytes = lengthHead & 127;
                if (bytes < 1 || bytes > 4) throw new IOException("Неверная длина PKCS#7.");
                contentLength = 0;
                for (int i = 0; i < bytes; i++) contentLength = (contentLength << 8) | reader.ReadByte();
                // Long-form lengths under 128 are rejected because the short form should have been
                // used.
                if (contentLength < 128) throw new IOException("Неверная DER-длина PKCS#7.");
            }
            long end = stream.Position + contentLength;
            // The content must hold at least the 11 bytes compared below. Up to 7 bytes may follow
            // it, and those must all be zero.
            if (contentLength < 11 || end > stream.Length || stream.Length - end > 7)
                throw new IOException("PKCS#7 выходит за границы CAB.");
            byte[] signedData = { 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x07, 0x02 };
            foreach (byte item in signedData) if (reader.ReadByte() != item) throw new IOException("Неизвестный тип PKCS#7.");
            stream.Position = end;
            while (stream.Position < stream.Length) if (reader.ReadByte() != 0) throw new IOException("Лишние данные после подписи CAB.");
        }

        internal static bool SafeRelative(string file)
        {
            // Rejects blank names, a leading slash, colons, NUL and wildcard or quote characters
            // before the names are split into segments.
            if (string.IsNullOrWhiteSpace(file) || file.StartsWith("/") || file.IndexOf(':') >= 0 || file.IndexOf('\0') >= 0 || file.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0) return false;
            // Each segment must be non-empty, so "a//b" and a trailing slash fail. A segment also
            // may not be "." or "..", end in a dot or space, or be a reserved device name with or
            // without an extension; for example, "x/CON.txt" returns false.
            foreach (string part in file.Replace('\\', '/').Split('/')) if (part == "." || part == ".." || part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)) return false;
            return true;
        }
    }
}
