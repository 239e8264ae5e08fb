/*
 * Exercises the disk benchmarks in a fresh temporary folder: a full write-and-read run at the 64
 * MiB minimum, a read-only pass over an existing file, and the size and empty-file checks. xUnit
 * builds a new instance per test, so each test gets its own folder from the constructor and loses
 * it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace DriverBox.Tests
{
    public class DiskSpeedTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps separate runs from sharing a folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "DriverBox-speed-" + Guid.NewGuid().ToString("N"));

        public DiskSpeedTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void WriteAndReadReportsBothSpeedsAndLeavesNoFile()
        {
            var percents = new List<int>();
            string report = ToolBenchmarks.Disk(folder, 64, CancellationToken.None, percents.Add);
            Assert.StartsWith("Тестовый файл 64 МиБ.\r\nЗапись с WriteThrough: ", report);
            Assert.Contains("\r\nЧтение с проверкой данных: ", report);
            Assert.Equal(100, percents[percents.Count - 1]);
            // An empty folder shows the benchmark removed its own test file.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void ReadOnlyReadsAShorterFileWholeAndLeavesItUnchanged()
        {
            string path = Path.Combine(folder, "sample.bin");
            // 6 << 20 is 6 MiB, less than the requested 64, so the whole file is read.
            byte[] content = new byte[6 << 20];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(path, content);
            DateTime written = File.GetLastWriteTimeUtc(path);
            var percents = new List<int>();
            string report = ToolBenchmarks.Read(path, 64, CancellationToken.None, percents.Add);
            // Formatting 6.0 with F1 in the current culture matches the report's decimal separator
            // under any culture.
            Assert.StartsWith(string.Format("Только чтение: {0:F1} МиБ,", 6.0), report);
            Assert.Equal(new[] { 66, 100 }, percents);
            Assert.Equal(content, File.ReadAllBytes(path));
            // Equal bytes and an unchanged write time show the read-only pass never wrote to the
            // file.
            Assert.Equal(written, File.GetLastWriteTimeUtc(path));
        }

        [Fact]
        public void SizesOutside64To4096MiBAndEmptyFilesAreRefusedBeforeAnyWrite()
        {
            string empty = Path.Combine(folder, "empty.bin");
            File.WriteAllBytes(empty, new byte[0]);
            Assert.Throws<ArgumentOutOfRangeException>(() => ToolBenchmarks.Disk(folder, 63, CancellationToken.None, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => ToolBenchmarks.Disk(folder, 4097, CancellationToken.None, null));
            // The empty file with a bad size still gives ArgumentOutOfRangeException, so the size
            // is checked before the file itself is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => ToolBenchmarks.Read(empty, 63, CancellationToken.None, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => ToolBenchmarks.Read(empty, 4097, CancellationToken.None, null));
            Assert.Throws<IOException>(() => ToolBenchmarks.Read(empty, 64, CancellationToken.None, null));
            // Only the empty file remains, so none of the refused calls created anything.
            Assert.Equal(new[] { empty }, Directory.GetFileSystemEntries(folder));
        }
    }
}
