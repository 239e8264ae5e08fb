/*
 * Tests SmartReport on hand-built buffers: ATA attribute and threshold blocks turned into report
 * lines, and an NVMe health log placed in the reply layout that NvmeDescriptor checks before Nvme
 * formats it.
 */
using System;
using System.IO;
using Xunit;

namespace DriverBox.Tests
{
    public class SmartReportTests
    {
        /// <summary>
        /// Fills attribute slot number slot (12 bytes from offset 2) of a 512-byte SMART block.
        /// </summary>
        static void Slot(byte[] block, int slot, byte id, byte current, params byte[] rest)
        {
            int o = 2 + slot * 12;
            // The same value goes to offsets 3 and 4, the first two numbers in each report line.
            block[o] = id; block[o + 3] = current; block[o + 4] = current;
            Array.Copy(rest, 0, block, o + 5, rest.Length);
        }

        static void Threshold(byte[] block, int slot, byte id, byte threshold)
        {
            block[2 + slot * 12] = id; block[3 + slot * 12] = threshold;
        }

        [Fact]
        public void AtaReportShowsRawValuesThresholdsAndReachedThresholds()
        {
            byte[] data = new byte[512], thresholds = new byte[512];
            // Raw bytes 1, 2, 0, 0, 0, 1 read little-endian give 0x010000000201, shown as
            // 1099511628289.
            Slot(data, 0, 5, 100, 1, 2, 0, 0, 0, 1);
            Threshold(thresholds, 0, 5, 36);
            // A current value equal to its threshold of 36 is flagged as reached.
            Slot(data, 1, 0xC2, 36);
            Threshold(thresholds, 1, 0xC2, 36);
            // A zero threshold shows as "нет данных" instead of a number.
            Threshold(thresholds, 2, 0xBB, 0);
            Slot(data, 2, 0xBB, 1);
            string report = SmartReport.Ata(data, thresholds);
            Assert.Contains("\n05 · Переназначенные секторы · 100 / 100 / 36 · 1099511628289 (0x010000000201)" + Environment.NewLine, report);
            Assert.Contains("\nC2 · Температура · 36 / 36 / 36 · 0 (0x000000000000) · ПОРОГ ДОСТИГНУТ" + Environment.NewLine, report);
            Assert.Contains("\nBB · Неисправимые ошибки · 1 / 1 / нет данных · 0 (0x000000000000)" + Environment.NewLine, report);
            Assert.DoesNotContain("Контроллер не передал атрибуты.", report);
        }

        [Fact]
        public void AtaRefusesAShortBlockAndNotesAnEmptyOne()
        {
            // A 361-byte block is refused, while an all-zero 512-byte one with a short threshold
            // block still gives a report with the no-attributes note.
            Assert.Throws<IOException>(() => SmartReport.Ata(new byte[361], null));
            Assert.Contains("Контроллер не передал атрибуты.", SmartReport.Ata(new byte[512], new byte[100]));
        }

        /// <summary>
        /// What the device writes over NvmeQuery's buffer: the descriptor header (version and size
        /// 48) before the echoed query, and the health log at 48.
        /// </summary>
        static byte[] NvmeReply(byte[] log)
        {
            byte[] data = SmartReport.NvmeQuery();
            BitConverter.GetBytes(48).CopyTo(data, 0);
            BitConverter.GetBytes(48).CopyTo(data, 4);
            log.CopyTo(data, 48);
            return data;
        }

        [Fact]
        public void NvmeHealthLogBecomesAReport()
        {
            byte[] log = new byte[512];
            // 0x05 sets bits 0 and 2 of the critical warning byte, listed as the two bullet lines.
            log[0] = 0x05;
            // 300 is a Kelvin temperature: 300 − 273.15 = 26.85, shown as 26,9 °C.
            BitConverter.GetBytes((ushort)300).CopyTo(log, 1);
            log[3] = 100; log[4] = 10; log[5] = 3;
            // 2,000,000 read units of 512,000 bytes give 1,024,000,000,000 bytes, or 953.67 GiB.
            BitConverter.GetBytes(2000000L).CopyTo(log, 32);
            // The power-cycle counter sits five 16-byte fields after offset 32; the written-data
            // field between them stays zero.
            BitConverter.GetBytes(12L).CopyTo(log, 32 + 5 * 16);
            byte[] reply = NvmeReply(log);
            string report = SmartReport.Nvme(SmartReport.NvmeDescriptor(reply, reply.Length));
            string n = Environment.NewLine;
            Assert.Contains("Критические предупреждения: есть (0x05)" + n + "  • Недостаточно резервной ёмкости" + n + "  • Надёжность носителя снижена" + n + "Температура", report);
            Assert.Contains("Температура накопителя: 26,9 °C", report);
            Assert.Contains("Прочитано данных: 953,67 ГиБ (1024000000000 байт)", report);
            Assert.Contains("Записано данных: 0,00 ГиБ (0 байт)", report);
            Assert.Contains("Циклы питания: 12", report);
        }

        [Fact]
        public void NvmeReplyIsRefusedWhenShortOrNotAnEcho()
        {
            byte[] reply = NvmeReply(new byte[512]);
            // 559 is one byte short of the 560 needed to reach the end of the log at 48, and 40 is
            // shorter than the header.
            Assert.Throws<IOException>(() => SmartReport.NvmeDescriptor(reply, 559));
            Assert.Throws<IOException>(() => SmartReport.NvmeDescriptor(reply, 40));
            // Overwriting offset 8, inside the echoed query, means the reply no longer echoes what
            // NvmeQuery built.
            BitConverter.GetBytes(4).CopyTo(reply, 8);
            Assert.Throws<IOException>(() => SmartReport.NvmeDescriptor(reply, reply.Length));
        }
    }
}
