/*
 * Writes a network stream to disk only when the received byte count is plausible, and compares two
 * files by content. Write copies into a uniquely named temporary file beside the destination,
 * checks the length, then swaps the file into place, so a failed check leaves any existing
 * destination untouched.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DriverBox
{
    // Avoids replacing or deleting a valid payload with a truncated network stream.
    internal static class DownloadStorage
    {
        public static void Write(Stream input, string destination, long contentLength,
                                 long expectedLength, Action<long, long> progress = null)
        {
            // The GUID keeps concurrent writes to one destination from sharing a temporary file.
            // Keeping it in the destination's folder puts it on the same volume for File.Replace
            // and File.Move.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                long actual = 0;
                using (FileStream output = File.Create(temporary))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, count);
                        actual += count;
                        if (progress != null)
                            progress(actual, contentLength);
                    }
                }

                // A negative contentLength means unknown, and an expectedLength of 0 or less means
                // no catalog size; only known values are enforced. Example: contentLength -1,
                // expectedLength 0 and 500 bytes read is accepted, while contentLength 1000 with
                // 500 read is rejected. An empty stream is always rejected.
                if (actual == 0 || (contentLength >= 0 && actual != contentLength)
                    || (expectedLength > 0 && actual != expectedLength))
                    throw new IOException("Файл скачан не полностью или его размер не совпал с каталогом.");

                if (File.Exists(destination))
                    File.Replace(temporary, destination, null);
                else
                    File.Move(temporary, destination);
            }
            finally
            {
                // After a successful move or replace the temporary name no longer exists, so this
                // removes only leftovers from a failure.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        public static bool SameContents(string left, string right)
        {
            var leftInfo = new FileInfo(left);
            var rightInfo = new FileInfo(right);
            if (leftInfo.Length != rightInfo.Length)
                return false;

            // Different lengths return early without reading either file; one SHA256 instance can
            // hash both streams because each ComputeHash call starts fresh.
            using (SHA256 hash = SHA256.Create())
            using (FileStream a = File.OpenRead(left))
            using (FileStream b = File.OpenRead(right))
            {
                byte[] ha = hash.ComputeHash(a);
                byte[] hb = hash.ComputeHash(b);
                for (int i = 0; i < ha.Length; i++)
                    if (ha[i] != hb[i])
                        return false;
                return true;
            }
        }
    }
}
