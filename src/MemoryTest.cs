/*
 * Stress-tests free physical memory by committing 16 MiB blocks through the Windows memory API and
 * filling them with a reproducible pseudo-random pattern. It then reads every block back and
 * compares it for a chosen number of seconds. ReadInfo and LimitMiB work out how much may be used
 * while keeping a reserve for Windows, and Run checks that reserve again during the test. It
 * reports throttled progress and always frees the blocks before returning or throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DriverBox {
internal static class MemoryTest {
    [StructLayout(LayoutKind.Sequential)]
    private struct Status {
        public uint Length;
        public uint Load;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalCommit;
        public ulong AvailableCommit;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong Extended;
    }
    internal sealed class Info {
        public long Total, Available, CommitAvailable, VirtualAvailable;
        /// <summary>
        /// Five percent of physical memory, kept between 512 MiB and 2 GiB. 8 GiB gives 512 MiB, 16
        /// GiB gives about 819 MiB and 64 GiB gives 2 GiB.
        /// </summary>
        public long Reserve { get { return Math.Max(512L << 20, Math.Min(2L << 30, Total / 20)); } }
        public int MaximumMiB { get { return LimitMiB(Total, Available, CommitAvailable, VirtualAvailable); } }
    }
    internal sealed class Progress {
        public long Allocated, Available, WorkingSet;
        public int Percent; public string Phase;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref Status state);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint allocation, uint protection);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFree(IntPtr address, UIntPtr size, uint operation);
    public static Info ReadInfo() {
        Status status = new Status { Length = (uint)Marshal.SizeOf(typeof(Status)) };
        if (!GlobalMemoryStatusEx(ref status)) throw new Win32Exception();
        // Unsigned counts are clamped to long.MaxValue so the casts cannot turn negative.
        return new Info {
            Total = (long)Math.Min((ulong)long.MaxValue, status.TotalPhysical),
            Available = (long)Math.Min((ulong)long.MaxValue, status.AvailablePhysical),
            CommitAvailable = (long)Math.Min((ulong)long.MaxValue, status.AvailableCommit),
            VirtualAvailable = (long)Math.Min((ulong)long.MaxValue, status.AvailableVirtual)
        };
    }
    public static int LimitMiB(long total, long available, long commitAvailable, long virtualAvailable) {
        if (total <= 0 || available < 0 || commitAvailable < 0 || virtualAvailable < 0) return 0;
        long reserve = Math.Max(512L << 20, Math.Min(2L << 30, total / 20));
        // The usable amount is the smallest of the total, the available memory minus the reserve,
        // and the commit and virtual space each minus 256 MiB. Each term is floored at zero.
        long safe = Math.Min(total, Math.Min(Math.Max(0, available - reserve), Math.Min(Math.Max(0, commitAvailable - (256L << 20)), Math.Max(0, virtualAvailable - (256L << 20)))));
        // The result is capped at 1,048,576 MiB and rounded down to a multiple of 16. With 16 GiB
        // total and 10 GiB available, 10240 − 819.2 gives 9420 MiB, which becomes 9408.
        return (int)((Math.Min(1L << 20, safe / (1 << 20)) / 16) * 16);
    }
    private static void Pattern(byte[] buffer, int block, int offset, uint phase) {
        // Seeds a xorshift generator from the block, offset and phase. Any 64 KiB chunk can
        // therefore be regenerated for checking without storing what was written.
        uint value = (uint)((block + 1) * unchecked((int)0x9E3779B1)) ^ (uint)offset ^ phase;
        for (int i = 0; i < buffer.Length; i++) { value ^= value << 13; value ^= value >> 17; value ^= value << 5; buffer[i] = (byte)value; }
    }
    public static string Run(int megabytes, int seconds, CancellationToken stop, Action<Progress> progress) {
        const long MiB = 1L << 20;
        const int Block = 16 << 20;
        const int Chunk = 64 * 1024;
        // Sizes must be multiples of 16 so the request splits into whole 16 MiB blocks.
        if (megabytes < 16 || megabytes > 1024 * 1024 || megabytes % 16 != 0 || seconds < 1 || seconds > 600)
            throw new ArgumentOutOfRangeException("megabytes", "Выберите объём кратный 16 МиБ и длительность до 600 секунд.");
        stop.ThrowIfCancellationRequested();
        Info start = ReadInfo();
        if (megabytes > start.MaximumMiB) throw new IOException("Сейчас доступно для теста до " + start.MaximumMiB + " МиБ с резервом Windows. Уменьшите объём.");
        List<IntPtr> blocks = new List<IntPtr>();
        long allocated = 0, verified = 0;
        byte[] writeBuffer = new byte[Chunk], readBuffer = new byte[Chunk];
        Stopwatch total = Stopwatch.StartNew(), update = Stopwatch.StartNew();
        using (Process process = Process.GetCurrentProcess()) {
            uint phase = 0xA5366B4Du;
            long requested = megabytes * MiB, reserve = start.Reserve;
            try {
                // Cancellation is checked on every call, even when the report itself is throttled
                // to once per 200 ms. The report aborts the test if the available memory drops
                // below the reserve or the commit space drops below 128 MiB.
                void Report(string stage, int percent, bool force = false) {
                    stop.ThrowIfCancellationRequested();
                    if (!force && update.ElapsedMilliseconds < 200) return;
                    Info live = ReadInfo();
                    if (live.Available < reserve || live.CommitAvailable < (128L << 20))
                        throw new IOException("Осталось мало свободной памяти. Тест остановлен, выделенная память освобождена.");
                    process.Refresh();
                    if (progress != null) progress(new Progress { Allocated = allocated, Available = live.Available, WorkingSet = process.WorkingSet64, Percent = percent, Phase = stage });
                    update.Restart();
                }
                while (allocated < requested) {
                    stop.ThrowIfCancellationRequested();
                    if (total.Elapsed.TotalSeconds > 120) throw new IOException("Превышено время заполнения памяти. Уменьшите объём.");
                    Info live = ReadInfo();
                    // Before each block, there must still be room for the reserve after taking 16
                    // MiB, plus at least 144 MiB of commit space.
                    if (live.Available - Block < reserve || live.CommitAvailable < (144L << 20))
                        throw new IOException("Недостаточно свободной памяти с резервом для Windows.");
                    IntPtr address = VirtualAlloc(IntPtr.Zero, (UIntPtr)Block, 0x1000 | 0x2000, 0x04);
                    if (address == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows не выделила очередной блок ОЗУ.");
                    blocks.Add(address);
                    int blockIndex = blocks.Count - 1;
                    allocated += Block;
                    for (int offset = 0; offset < Block; offset += Chunk) {
                        stop.ThrowIfCancellationRequested();
                        Pattern(writeBuffer, blockIndex, offset, phase);
                        Marshal.Copy(writeBuffer, 0, IntPtr.Add(address, offset), Chunk);
                        // Fill progress runs from 0 to 25 by bytes written. For 64 MiB, the first
                        // chunk of the second block gives (16 MiB + 64 KiB) × 25 / 64 MiB = 6.
                        Report("Заполнение", (int)(((allocated - Block) + offset + Chunk) * 25 / requested), false);
                    }
                }
                Stopwatch stress = Stopwatch.StartNew();
                int pass = 0;
                // The first pass always reads everything, whatever the time. Later passes stop at
                // the deadline, and an interrupted pass is not counted.
                while (pass == 0 || stress.Elapsed.TotalSeconds < seconds) {
                    bool completed = true;
                    for (int block = 0; block < blocks.Count && completed; block++) {
                        for (int offset = 0; offset < Block; offset += Chunk) {
                            stop.ThrowIfCancellationRequested();
                            if (pass > 0 && stress.Elapsed.TotalSeconds >= seconds) { completed = false; break; }
                            Pattern(writeBuffer, block, offset, phase);
                            Marshal.Copy(IntPtr.Add(blocks[block], offset), readBuffer, 0, Chunk);
                            // The error reports a 1-based block number and the byte offset inside
                            // that block.
                            for (int i = 0; i < Chunk; i++) if (writeBuffer[i] != readBuffer[i]) throw new IOException("Ошибка сравнения ОЗУ: блок " + (block + 1) + ", смещение " + (offset + i) + ".");
                            verified += Chunk;
                            // Checking progress stays at or below 99 until the forced final report
                            // sets 100.
                            Report("Проверка", 25 + (int)Math.Min(74, stress.Elapsed.TotalSeconds * 75 / seconds), false);
                        }
                    }
                    if (completed) pass++;
                }
                if (verified == 0) throw new IOException("Не удалось выполнить чтение памяти за отведённое время.");
                Report("Завершено", 100, true);
                return string.Format("ОЗУ: заполнено {0} МиБ, проверка {1:F1} с.\r\n", allocated / MiB, stress.Elapsed.TotalSeconds)
                    + string.Format("Прочитано и сверено: {0} МиБ; полных проходов: {1}. Ошибок сравнения не найдено.\r\n", verified / MiB, pass)
                    + "Память теста освобождена. Windows может использовать файл подкачки; это нагрузочный тест пользовательской памяти.";
            } finally {
                int failed = 0;
                // Every block is freed even if an earlier free fails. Only the last error code is
                // kept and then thrown.
                foreach (IntPtr block in blocks) if (!VirtualFree(block, UIntPtr.Zero, 0x8000)) failed = Marshal.GetLastWin32Error();
                if (failed != 0) throw new Win32Exception(failed, "Не удалось освободить тестовый блок ОЗУ.");
            }
        }
    }
}
}
