/*
 * Tests the memory fill-and-compare check: a real 64 MiB run, the LimitMiB arithmetic on fixed
 * inputs, and the refusals in Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace DriverBox.Tests
{
    public class MemoryTestTests
    {
        const long GiB = 1L << 30, MiB = 1L << 20;

        [Fact]
        public void FillsChecksAndFreesMemoryAsThePanelRunsIt()
        {
            MemoryTest.Info info = MemoryTest.ReadInfo();
            Assert.True(info.Total > 0 && info.Available <= info.Total);
            // The 64 MiB run below needs this machine's limit to be at least 64.
            Assert.True(info.MaximumMiB >= 64, "limit " + info.MaximumMiB);
            var seen = new List<int>();
            string report = MemoryTest.Run(64, 1, CancellationToken.None, data => seen.Add(data.Percent));
            Assert.Contains("заполнено 64 МиБ", report);
            // ToolTestView.Complete needs this phrase to mark a memory run complete.
            Assert.Contains("Ошибок сравнения не найдено", report);
            Assert.Equal(100, seen[seen.Count - 1]);
        }

        [Fact]
        public void LimitKeepsTheReserveAndTheCommitMarginInWhole16MiBSteps()
        {
            // Every expected result is a multiple of 16, such as 9408 = 588 × 16; the last case
            // yields 1048576 MiB even though its inputs hold far more.
            Assert.Equal(9408, MemoryTest.LimitMiB(16 * GiB, 10 * GiB, 64 * GiB, 64 * GiB));
            Assert.Equal(1024, MemoryTest.LimitMiB(16 * GiB, 10 * GiB, GiB + 256 * MiB + 15 * MiB, 64 * GiB));
            Assert.Equal(0, MemoryTest.LimitMiB(8 * GiB, 400 * MiB, 64 * GiB, 64 * GiB));
            Assert.Equal(0, MemoryTest.LimitMiB(0, 10 * GiB, 64 * GiB, 64 * GiB));
            Assert.Equal(1048576, MemoryTest.LimitMiB(1L << 52, 1L << 51, 1L << 51, 1L << 51));
        }

        [Fact]
        public void RunRefusesMoreThanTheLimitAndUnevenAmounts()
        {
            int limit = MemoryTest.ReadInfo().MaximumMiB;
            IOException refused = Assert.Throws<IOException>(() => MemoryTest.Run(limit + 16, 1, CancellationToken.None, null));
            Assert.Contains("Сейчас доступно для теста до " + limit + " МиБ", refused.Message);
            // 100 is not a multiple of 16, so it is refused as out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => MemoryTest.Run(100, 1, CancellationToken.None, null));
        }
    }
}
