/*
 * The disk work behind the tools panel, for Windows. ReadInventory lists disks, partitions and
 * volumes from the storage WMI classes. WriteImage writes an image raw to a physical drive and
 * verifies it by SHA-256, FormatFat32 and Repair run Windows' own format and chkdsk tools, and
 * Smart composes the health report from WMI and the drive's NVMe or ATA SMART data. Only external,
 * unprotected disks may be overwritten; every refusal is an IOException with a message for the
 * user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DriverBox
{
    /// <summary>
    /// Every operation takes Disk and Volume objects built by ReadInventory and finds the hardware
    /// again through Disk.Number, which both the WMI queries and the \\.\PhysicalDriveN path use.
    /// CanOverwrite gates the destructive paths, WriteImage and FormatFat32, while Repair and Smart
    /// also accept protected disks. WriteImage locks and dismounts the disk's volumes first, writes
    /// through the raw drive handle, then reads back and compares hashes before releasing the
    /// locks. Progress goes to the caller's percent or log callback. Cancellation arrives as
    /// OperationCanceledException from the token.
    /// </summary>
    internal static class DiskTools
    {
        internal sealed class Disk
        {
            public int Number;
            public string Model, Serial, Bus;
            public long Bytes;
            /// <summary>
            /// The system, boot or a read-only disk: only diagnostics are allowed there.
            /// </summary>
            public bool Protected;
            public bool External;
            public override string ToString()
            {
                // Size is shown in GiB with one decimal in the current culture, for example
                // 16008609792 bytes / 1073741824 gives 14.909…, printed as 14.9; a blank serial is
                // shown as not reported.
                return "Диск " + Number + " · " + (Model ?? "модель не сообщена") + " · " + (Bytes / 1073741824.0).ToString("F1") + " ГиБ · " + Bus
                    + " · S/N: " + (string.IsNullOrWhiteSpace(Serial) ? "не сообщён" : Serial.Trim());
            }
        }
        internal sealed class Volume
        {
            /// <summary>
            /// For example E:\, or null for a volume without a letter.
            /// </summary>
            public string Letter;
            /// <summary>
            /// The volume GUID path, \\?\Volume{…}\.
            /// </summary>
            public string Path;
            /// <summary>
            /// The Number of the disk whose partition lists this volume's GUID path, taken from
            /// MSFT_Partition.
            /// </summary>
            public int DiskNumber;
            public long Bytes;
            public override string ToString() { return (Letter ?? Path) + " · " + (Bytes / 1073741824.0).ToString("F1") + " ГиБ · диск " + DiskNumber; }
        }
        internal sealed class Inventory
        {
            public readonly List<Disk> Disks = new List<Disk>();
            public readonly List<Volume> Volumes = new List<Volume>();
            /// <summary>
            /// Per-disk and per-stage failures are collected here, so a partial inventory is still
            /// returned.
            /// </summary>
            public readonly List<string> Warnings = new List<string>();
        }

        const string StorageScope = @"root\Microsoft\Windows\Storage";
        /// <summary>
        /// MSFT_Disk.BusType by value; 7 (USB), 12 (SD) and 13 (MMC) count as external.
        /// </summary>
        static readonly string[] Buses = { "Неизвестная шина", "SCSI", "ATAPI", "ATA", "IEEE 1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA", "SD", "MMC", "Virtual", "File Backed Virtual", "Storage Spaces", "NVMe" };
        /// <summary>
        /// Chunk is 4 &lt;&lt; 20 = 4194304 bytes, the unit of every image read and write; Sector
        /// is the size every device write and read is rounded up to.
        /// </summary>
        const int Chunk = 4 << 20, Sector = 4096;
        const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, ShareReadWrite = 3, OpenExisting = 3, WriteThrough = 0x80000000;
        const uint FSCTL_LOCK_VOLUME = 0x00090018, FSCTL_DISMOUNT_VOLUME = 0x00090020, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000,
            IOCTL_DISK_UPDATE_PROPERTIES = 0x00070140, IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400, SMART_RCV_DRIVE_DATA = 0x0007C088;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumePathName(string path, StringBuilder mountPoint, int length);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volume, int length);

        public static Inventory ReadInventory()
        {
            Inventory result = new Inventory();
            using (ManagementObjectSearcher disks = new ManagementObjectSearcher(StorageScope, "SELECT Number, FriendlyName, Model, SerialNumber, BusType, Size, IsSystem, IsBoot, IsReadOnly FROM MSFT_Disk"))
                foreach (ManagementObject item in disks.Get())
                    using (item)
                        try
                        {
                            // An out-of-range bus value, for example 99, becomes "Шина 99" instead
                            // of indexing past Buses; 7, 12 and 13 mark the disk external.
                            int bus = Convert.ToInt32(item["BusType"]);
                            // FriendlyName is preferred over Model. true.Equals counts a null or
                            // missing flag as false. A conversion failure skips only this disk and
                            // adds a warning.
                            result.Disks.Add(new Disk {
                                Number = Convert.ToInt32(item["Number"]), Model = Convert.ToString(item["FriendlyName"] ?? item["Model"]).Trim(),
                                Serial = Convert.ToString(item["SerialNumber"]).Trim(), Bus = bus >= 0 && bus < Buses.Length ? Buses[bus] : "Шина " + bus,
                                Bytes = Convert.ToInt64(item["Size"]), External = bus == 7 || bus == 12 || bus == 13,
                                Protected = true.Equals(item["IsSystem"]) || true.Equals(item["IsBoot"]) || true.Equals(item["IsReadOnly"]) });
                        }
                        catch (Exception error) when (error is InvalidCastException || error is FormatException || error is OverflowException || error is ManagementException)
                        { result.Warnings.Add("Диск не прочитан: " + error.Message); }
            // Sorting by Number keeps the disk list order stable between reads.
            result.Disks.Sort((a, b) => a.Number.CompareTo(b.Number));
            // Partitions tie each volume GUID path to its disk; volumes then add letter and size.
            Dictionary<string, int> owners = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only volume GUID access paths are recorded and lookups ignore case; a later
            // partition listing the same path replaces the earlier owner.
            try
            {
                using (ManagementObjectSearcher partitions = new ManagementObjectSearcher(StorageScope, "SELECT DiskNumber, AccessPaths FROM MSFT_Partition"))
                    foreach (ManagementObject item in partitions.Get())
                        using (item)
                            foreach (string path in (item["AccessPaths"] as string[]) ?? new string[0])
                                if (path.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase)) owners[path] = Convert.ToInt32(item["DiskNumber"]);
            }
            catch (ManagementException error) { result.Warnings.Add("Разделы не прочитаны: " + error.Message); }
            try
            {
                using (ManagementObjectSearcher volumes = new ManagementObjectSearcher(StorageScope, "SELECT Path, DriveLetter, Size FROM MSFT_Volume"))
                    foreach (ManagementObject item in volumes.Get())
                        using (item)
                        {
                            string path = Convert.ToString(item["Path"]); int disk;
                            // A volume whose path no partition listed is skipped, so every listed
                            // Volume has a DiskNumber.
                            if (!owners.TryGetValue(path, out disk)) continue;
                            // A missing or non-letter DriveLetter, such as '\0', leaves Letter
                            // null, and callers then fall back to Path.
                            char letter = item["DriveLetter"] == null ? '\0' : Convert.ToChar(item["DriveLetter"]);
                            result.Volumes.Add(new Volume { Path = path, Letter = char.IsLetter(letter) ? letter + @":\" : null, DiskNumber = disk, Bytes = Convert.ToInt64(item["Size"]) });
                        }
            }
            catch (ManagementException error) { result.Warnings.Add("Тома не прочитаны: " + error.Message); }
            return result;
        }
        /// <summary>
        /// A null disk, an internal disk and a protected external disk are all refused.
        /// </summary>
        public static bool CanOverwrite(Disk disk) { return disk != null && disk.External && !disk.Protected; }
        /// <summary>
        /// Disk numbers change when drives come and go, so a disk is found again by model, size
        /// and serial; only a disk without a serial falls back to its number.
        /// </summary>
        public static bool SameDisk(Disk a, Disk b)
        {
            // Model and size must match exactly; then matching serials decide regardless of
            // Number, and a blank serial against a non-blank one never matches.
            if (a == null || b == null || a.Model != b.Model || a.Bytes != b.Bytes) return false;
            return string.IsNullOrWhiteSpace(a.Serial) && string.IsNullOrWhiteSpace(b.Serial) ? a.Number == b.Number : a.Serial == b.Serial;
        }
        public static void RequirePathOnDisk(string path, Disk disk)
        {
            if (disk == null || string.IsNullOrWhiteSpace(path)) throw new IOException("Выберите папку или файл на выбранном диске.");
            StringBuilder mount = new StringBuilder(1024), volume = new StringBuilder(1024);
            // The path is resolved first to its mount point and then to the volume GUID path, so a
            // folder on a volume mounted into a folder is checked against that volume.
            if (!GetVolumePathName(System.IO.Path.GetFullPath(path), mount, mount.Capacity) || !GetVolumeNameForVolumeMountPoint(mount.ToString(), volume, volume.Capacity))
                throw new IOException("Не удалось определить том: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            List<int> disks = VolumeDisks(volume.ToString());
            // A volume with no extents fails, and so does one spanning several disks when any
            // extent is on another disk.
            if (disks.Count == 0 || disks.Any(number => number != disk.Number)) throw new IOException("Путь " + path + " находится не на диске " + disk.Number + ".");
        }
        public static void WriteImage(Disk disk, string imagePath, CancellationToken token, Action<int> percent)
        {
            // The gate is checked before the image is even opened, so a refused disk is never
            // touched.
            if (!CanOverwrite(disk)) throw new IOException("Запись разрешена только на внешний незащищённый носитель.");
            using (FileStream image = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, Chunk, FileOptions.SequentialScan))
            {
                long length = image.Length;
                if (length == 0) throw new IOException("Файл образа пуст.");
                // The image rounded up to whole sectors must fit: a 10000-byte image needs (10000
                // + 4095) / 4096 * 4096 = 12288 bytes of disk.
                if ((length + Sector - 1) / Sector * Sector > disk.Bytes) throw new IOException("Образ больше выбранного носителя.");
                // Volumes are locked and dismounted before the raw drive is opened, so no mounted
                // file system holds the sectors being replaced; the finally releases the locks
                // only after verification.
                List<SafeFileHandle> locks = LockVolumes(disk);
                try
                {
                    // A FileStream buffer of 1 hands each Write straight to the handle, so every
                    // write keeps the sector-aligned length computed below.
                    using (SafeFileHandle handle = Open(@"\\.\PhysicalDrive" + disk.Number, GenericRead | GenericWrite, WriteThrough))
                    using (FileStream device = new FileStream(handle, FileAccess.ReadWrite, 1))
                    using (SHA256 written = SHA256.Create())
                    using (SHA256 readBack = SHA256.Create())
                    {
                        byte[] buffer = new byte[Chunk];
                        // The device takes whole sectors only, so the last chunk is padded with
                        // zeros; the hashes cover the image's own bytes.
                        for (long done = 0; done < length;)
                        {
                            token.ThrowIfCancellationRequested();
                            // For the last piece of a 10000-byte image, count is 10000 and aligned
                            // is 12288, so buffer bytes 10000 to 12287 are cleared and written as
                            // zeros.
                            int count = Fill(image, buffer, (int)Math.Min(Chunk, length - done)), aligned = (count + Sector - 1) / Sector * Sector;
                            // Only the count image bytes are hashed, before the padding is cleared
                            // in.
                            written.TransformBlock(buffer, 0, count, null, 0);
                            Array.Clear(buffer, count, aligned - count);
                            device.Write(buffer, 0, aligned);
                            done += count;
                            // The write phase reports 0 to 50; halfway through the image this is
                            // (length / 2) * 50 / length = 25.
                            percent((int)(done * 50 / length));
                        }
                        // Flush(true) also flushes the operating system's buffers, so the
                        // read-back sees the device rather than pending writes.
                        device.Flush(true);
                        written.TransformFinalBlock(buffer, 0, 0);
                        // Read-back starts again at sector 0, where the image was written.
                        device.Position = 0;
                        for (long done = 0; done < length;)
                        {
                            token.ThrowIfCancellationRequested();
                            int count = (int)Math.Min(Chunk, length - done);
                            // The read is rounded up to whole sectors like the writes, but only
                            // the first count bytes are hashed, which keeps the zero padding out
                            // of the comparison.
                            Fill(device, buffer, (count + Sector - 1) / Sector * Sector);
                            readBack.TransformBlock(buffer, 0, count, null, 0);
                            done += count;
                            // The verify phase reports 50 to 100.
                            percent((int)(50 + done * 50 / length));
                        }
                        readBack.TransformFinalBlock(buffer, 0, 0);
                        // A mismatch throws after the data is written; the volume locks are still
                        // released by the finally.
                        if (!written.Hash.SequenceEqual(readBack.Hash)) throw new IOException("SHA-256 прочитанных с носителя данных не совпал с образом. Носитель может быть неисправен.");
                        // Lets Windows read the new partition table; a refusal changes nothing written.
                        int returned; DeviceIoControl(handle, IOCTL_DISK_UPDATE_PROPERTIES, null, 0, null, 0, out returned, IntPtr.Zero);
                    }
                }
                finally { foreach (SafeFileHandle volume in locks) volume.Dispose(); }
            }
        }
        public static void FormatFat32(Disk disk, Volume volume, CancellationToken token, Action<int> percent)
        {
            // The volume must carry this disk's number, so a volume of another disk cannot pass
            // under this disk's checks.
            if (!CanOverwrite(disk) || volume == null || volume.DiskNumber != disk.Number) throw new IOException("Форматировать можно только том внешнего незащищённого носителя.");
            List<string> output = new List<string>();
            // /X dismounts the volume first; the "Y" line answers either the confirmation of a
            // fixed disk or the "press ENTER" prompt of removable media.
            int code = RunTool("format.com", "\"" + (volume.Letter ?? volume.Path).TrimEnd('\\') + "\" /FS:FAT32 /Q /X /Y /V:DRIVERBOX", "Y\r\n", token, delegate(string line)
            {
                output.Add(line);
                // Picks the number before "%" or the English or Russian word in a progress line,
                // for example "45 percent" gives 45; values above 100 are capped.
                Match done = Regex.Match(line, @"(\d{1,3})\s*(%|percent|процент)", RegexOptions.IgnoreCase);
                if (done.Success) percent(Math.Min(100, int.Parse(done.Groups[1].Value, CultureInfo.InvariantCulture)));
            });
            // The message carries the last three non-blank output lines, kept in their original
            // order.
            if (code != 0) throw new IOException("FORMAT не создал FAT32 (код " + code + "): " + string.Join(" ", output.Where(line => line.Trim().Length > 0).Reverse().Take(3).Reverse()));
            // 100 is reported on success even when the tool's last progress line was lower.
            percent(100);
        }
        public static string Repair(Disk disk, Volume volume, bool repair, CancellationToken token, Action<string> log)
        {
            // chkdsk gets the letter without its backslash, for example E:, so a volume without a
            // letter is refused.
            if (disk == null || volume == null || volume.Letter == null) throw new IOException("Выберите том с буквой диска.");
            // A check without repair is allowed on protected disks; only repair, which adds /f /x,
            // is refused there.
            if (repair && disk.Protected) throw new IOException("Исправление недоступно для защищённого диска.");
            // "N" declines the offer to check the volume at the next restart.
            int code = RunTool("chkdsk.exe", volume.Letter.TrimEnd('\\') + (repair ? " /f /x" : ""), "N\r\n", token, log);
            // Codes 0 to 2 give a finished message, 3 reads as a failure when repairing and as
            // errors found when only checking, and any other code throws.
            switch (code)
            {
                case 0: return "CHKDSK: ошибок не найдено.";
                case 1: return "CHKDSK: найденные ошибки исправлены.";
                case 2: return "CHKDSK: выполнена очистка, ошибок не найдено.";
                case 3: return repair ? "CHKDSK: том не удалось проверить или исправить. Подробности — в журнале." : "CHKDSK: найдены ошибки. Для исправления запустите «Исправить /f…».";
                default: throw new IOException("CHKDSK завершился с кодом " + code + ".");
            }
        }
        public static string Smart(Disk disk, CancellationToken token)
        {
            if (disk == null) throw new IOException("Сначала выберите диск.");
            StringBuilder report = new StringBuilder();
            report.AppendLine("Диск: " + disk);
            string status = null, pnp = null; int health = -1;
            // Win32_DiskDrive.Index and MSFT_Disk.Number are both matched to disk.Number; without
            // a matching row, status and pnp stay null and health stays -1.
            using (ManagementObjectSearcher drives = new ManagementObjectSearcher("SELECT Status, PNPDeviceID FROM Win32_DiskDrive WHERE Index = " + disk.Number))
                foreach (ManagementObject item in drives.Get()) using (item) { status = Convert.ToString(item["Status"]); pnp = Convert.ToString(item["PNPDeviceID"]); }
            using (ManagementObjectSearcher disks = new ManagementObjectSearcher(StorageScope, "SELECT HealthStatus FROM MSFT_Disk WHERE Number = " + disk.Number))
                foreach (ManagementObject item in disks.Get()) using (item) health = Convert.ToInt32(item["HealthStatus"]);
            report.AppendLine("Состояние устройства Windows: " + (status == "OK" ? "Работает" : status ?? "нет данных"));
            // This extra line is only added when Windows reports Pred Fail.
            if (status == "Pred Fail") report.AppendLine("Прогноз SMART: ПРОГНОЗИРУЕТСЯ ОТКАЗ");
            report.AppendLine("Оценка здоровья Windows: " + (health < 0 ? "нет данных" : SmartReport.Health((ushort)health)));
            if (!string.IsNullOrEmpty(pnp)) report.AppendLine("Устройство PnP: " + pnp);
            token.ThrowIfCancellationRequested();
            // An IOException from opening or reading the drive is written into the report instead
            // of ending it; a null from either reader becomes the unavailable line.
            string data = null;
            try
            {
                // The bus name that ReadInventory took from Buses selects the NVMe reader; every
                // other bus goes through ATA SMART.
                using (SafeFileHandle handle = Open(@"\\.\PhysicalDrive" + disk.Number, GenericRead | GenericWrite, 0))
                    data = disk.Bus == "NVMe" ? NvmeHealth(handle) : AtaAttributes(handle, disk.Number);
            }
            catch (IOException error) { report.AppendLine("Чтение SMART: " + error.Message); }
            report.Append(data ?? "Данные SMART недоступны\r\n");
            return report.ToString();
        }
        static string NvmeHealth(SafeFileHandle handle)
        {
            // The same array is both the query and the reply buffer, and returned tells
            // NvmeDescriptor how many bytes are valid; a refused request gives null.
            byte[] data = SmartReport.NvmeQuery(); int returned;
            if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, data, data.Length, data, data.Length, out returned, IntPtr.Zero)) return null;
            return SmartReport.Nvme(SmartReport.NvmeDescriptor(data, returned));
        }
        static string AtaAttributes(SafeFileHandle handle, int number)
        {
            // Thresholds are requested only after the values were read; a refused threshold read
            // passes null on to SmartReport.Ata.
            byte[] values = SmartBlock(handle, number, 0xD0);
            return values == null ? null : SmartReport.Ata(values, SmartBlock(handle, number, 0xD1));
        }
        /// <summary>
        /// SMART READ DATA (0xD0) or READ THRESHOLDS (0xD1) through SMART_RCV_DRIVE_DATA. The
        /// request is SENDCMDINPARAMS without its data byte; the reply's 512-byte block starts
        /// after the 16-byte SENDCMDOUTPARAMS header. Null when the controller refuses.
        /// </summary>
        static byte[] SmartBlock(SafeFileHandle handle, int number, byte feature)
        {
            byte[] input = new byte[32], output = new byte[16 + 512]; int returned;
            // The first four bytes hold the 512-byte transfer size; bytes 4 to 10 fill the request
            // registers and byte 12 carries the drive number.
            BitConverter.GetBytes(512).CopyTo(input, 0);
            input[4] = feature; input[5] = 1; input[6] = 1; input[7] = 0x4F; input[8] = 0xC2; input[9] = (byte)(0xA0 | ((number & 1) << 4)); input[10] = 0xB0; input[12] = (byte)number;
            // A reply shorter than 16 + 362 bytes is treated like a refusal.
            if (!DeviceIoControl(handle, SMART_RCV_DRIVE_DATA, input, input.Length, output, output.Length, out returned, IntPtr.Zero) || returned < 16 + 362) return null;
            // The 512-byte block is copied out from behind the 16-byte reply header.
            byte[] block = new byte[512]; Array.Copy(output, 16, block, 0, 512);
            return block;
        }
        static SafeFileHandle Open(string path, uint access, uint flags)
        {
            // Read and write sharing lets the device open while others hold it; a failure becomes
            // an IOException naming the path and the Windows message.
            SafeFileHandle handle = CreateFile(path, access, ShareReadWrite, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
            if (handle.IsInvalid) throw new IOException(path + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            return handle;
        }
        /// <summary>
        /// VOLUME_DISK_EXTENTS: the extent count, then 24-byte extents whose first field is the
        /// disk number.
        /// </summary>
        static List<int> VolumeDisks(string volume)
        {
            // Access 0 opens the volume for queries only; the trailing backslash is cut because
            // with it the GUID path names the volume's root directory.
            using (SafeFileHandle handle = Open(volume.TrimEnd('\\'), 0, 0))
            {
                // Room for the 8-byte header and up to 32 extents, 8 + 24 * 32 = 776 bytes; the
                // count read from offset 0 is capped at 32 as well.
                byte[] output = new byte[8 + 24 * 32]; int returned;
                if (!DeviceIoControl(handle, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, output, output.Length, out returned, IntPtr.Zero))
                    throw new IOException("Не удалось определить диск тома: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                List<int> disks = new List<int>();
                for (int i = 0; i < Math.Min(32, BitConverter.ToInt32(output, 0)); i++) disks.Add(BitConverter.ToInt32(output, 8 + 24 * i));
                return disks;
            }
        }
        /// <summary>
        /// Locks and dismounts every volume of the disk; the handles keep the locks until they are
        /// disposed after the write.
        /// </summary>
        static List<SafeFileHandle> LockVolumes(Disk disk)
        {
            List<SafeFileHandle> locks = new List<SafeFileHandle>();
            try
            {
                // The inventory is read again here, so the volumes locked are those present when
                // the write starts.
                foreach (Volume volume in ReadInventory().Volumes.Where(v => v.DiskNumber == disk.Number))
                {
                    SafeFileHandle handle = Open(volume.Path.TrimEnd('\\'), GenericRead | GenericWrite, 0); int returned;
                    // The handle is added before its lock attempt, so the catch below also closes
                    // a volume whose lock failed.
                    locks.Add(handle);
                    if (!DeviceIoControl(handle, FSCTL_LOCK_VOLUME, null, 0, null, 0, out returned, IntPtr.Zero) || !DeviceIoControl(handle, FSCTL_DISMOUNT_VOLUME, null, 0, null, 0, out returned, IntPtr.Zero))
                        throw new IOException("Том " + (volume.Letter ?? volume.Path) + " занят другой программой: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                return locks;
            }
            catch { foreach (SafeFileHandle handle in locks) handle.Dispose(); throw; }
        }
        static int Fill(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            // Stream.Read may return fewer bytes than asked, hence the loop; a zero read before
            // count bytes arrive means the source ended early and throws.
            for (int read; total < count; total += read)
                if ((read = stream.Read(buffer, total, count - total)) == 0) throw new IOException("Данные закончились раньше ожидаемого.");
            return total;
        }
        /// <summary>
        /// Runs a console tool from System32, sends input, and passes each output line (OEM code
        /// page) to log. Cancellation kills the tool and throws OperationCanceledException.
        /// </summary>
        static int RunTool(string tool, string arguments, string input, CancellationToken token, Action<string> log)
        {
            // The current culture's OEM code page decodes the console tools' output.
            Encoding oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            // The tool is started by its full System32 path, not through the search path.
            ProcessStartInfo start = new ProcessStartInfo(System.IO.Path.Combine(Environment.SystemDirectory, tool), arguments) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = oem, StandardErrorEncoding = oem };
            // The registration kills the tool on cancellation; catching InvalidOperationException
            // covers a process that has already exited.
            using (Process process = Process.Start(start))
            using (token.Register(delegate { try { process.Kill(); } catch (InvalidOperationException) { } }))
            {
                // A null line marks the end of the stream and is not logged.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // The input is written once the readers run and the stream is then closed, so any
                // further prompt reads end of input.
                process.StandardInput.Write(input); process.StandardInput.Close();
                process.WaitForExit();
                // After a kill, the cancellation exception is thrown in place of the tool's exit
                // code.
                token.ThrowIfCancellationRequested();
                return process.ExitCode;
            }
        }
    }
}
