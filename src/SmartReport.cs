/*
 * Turns raw disk health data into Russian-language text reports. Ata walks the 30 twelve-byte
 * attribute slots of an ATA SMART data block and pairs each with its threshold from a matching
 * thresholds block. NvmeQuery builds a request buffer, NvmeDescriptor checks that a reply echoes
 * that buffer's header values and extracts the 512-byte health log, and Nvme formats that log.
 * Health maps a numeric health code to a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DriverBox
{
    internal static class SmartReport
    {
        /// <summary>
        /// Display names by attribute ID; IDs not listed are shown as a vendor attribute.
        /// </summary>
        static readonly Dictionary<int, string> AtaNames = new Dictionary<int, string>{
            {1,"Ошибки чтения"},{2,"Производительность"},{3,"Время раскрутки"},{4,"Запуски и остановки шпинделя"},
            {5,"Переназначенные секторы"},{7,"Ошибки позиционирования"},{8,"Скорость позиционирования"},{9,"Наработка"},
            {10,"Повторные раскрутки"},{11,"Повторная калибровка"},{12,"Циклы питания"},{170,"Резервные блоки SSD"},
            {171,"Ошибки программирования SSD"},{172,"Ошибки стирания SSD"},{173,"Циклы стирания SSD"},
            {174,"Неожиданные отключения питания"},{175,"Ошибки защиты питания"},{177,"Выравнивание износа SSD"},
            {179,"Использованные резервные блоки"},{181,"Сбои программирования"},{182,"Сбои стирания"},
            {183,"Изменения режима SATA"},{184,"Ошибки сквозной передачи"},{187,"Неисправимые ошибки"},
            {188,"Тайм-ауты команд"},{189,"Записи вне допустимой высоты"},{190,"Температура воздушного потока"},
            {191,"Удары и вибрации"},{192,"Аварийные парковки"},{193,"Циклы парковки головок"},
            {194,"Температура"},{195,"Аппаратная коррекция ошибок"},{196,"Попытки переназначения"},
            {197,"Нестабильные секторы"},{198,"Неисправимые секторы"},{199,"Ошибки интерфейса CRC"},
            {202,"Ресурс SSD (показатель производителя)"},{220,"Смещение дисков"},{222,"Время движения головок"},
            {223,"Повторные чтения/записи"},{225,"Циклы загрузки головок"},{226,"Время работы под нагрузкой"},
            {230,"Износ/ресурс SSD"},{231,"Ресурс SSD (показатель производителя)"},{232,"Резерв SSD (показатель производителя)"},
            {233,"Износ носителя SSD"},{241,"Записанные блоки"},{242,"Прочитанные блоки"},{254,"Срабатывания защиты от падения"}};
        /// <summary>
        /// Used for the raw counters and the F-formatted values, which gives a comma as the decimal
        /// separator.
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Requires at least 362 bytes, which is 30 slots of 12 bytes starting at offset 2. A
        /// thresholds block shorter than that is ignored, and every attribute then shows no
        /// threshold.
        /// </summary>
        internal static string Ata(byte[] data, byte[] thresholds)
        {
            if (data == null || data.Length < 362) throw new IOException("Неполный блок атрибутов ATA SMART.");
            var limits = new Dictionary<byte, byte>();
            if (thresholds != null && thresholds.Length >= 362)
                for (int o = 2; o < 362; o += 12) if (thresholds[o] != 0) limits[thresholds[o]] = thresholds[o + 1];
            var sb = new StringBuilder("АТРИБУТЫ ATA SMART\r\nID · Показатель · Текущее / худшее / порог · Исходное значение\r\n");
            int count = 0;
            for (int o = 2; o < 362; o += 12)
            {
                byte id = data[o]; if (id == 0) continue; count++;
                string name; if (!AtaNames.TryGetValue(id, out name)) name = "Атрибут производителя";
                // The raw value is the six bytes at slot offsets 5 to 10, read little-endian, so
                // bytes 01 02 00 00 00 00 give 513.
                ulong raw = 0; for (int b = 0; b < 6; b++) raw |= (ulong)data[o + 5 + b] << (8 * b);
                // A zero threshold counts as none, so the warning below never fires for it.
                byte threshold; bool hasThreshold = limits.TryGetValue(id, out threshold) && threshold > 0;
                sb.Append(id.ToString("X2")).Append(" · ").Append(name).Append(" · ").Append(data[o + 3]).Append(" / ")
                    .Append(data[o + 4]).Append(" / ").Append(hasThreshold ? threshold.ToString() : "нет данных")
                    .Append(" · ").Append(raw.ToString(Ru)).Append(" (0x").Append(raw.ToString("X12")).Append(')');
                // Compares the current value at slot offset 3 with the threshold; reaching or
                // going below it is flagged, so current 36 with threshold 36 is flagged.
                if (hasThreshold && data[o + 3] <= threshold) sb.Append(" · ПОРОГ ДОСТИГНУТ");
                sb.AppendLine();
            }
            // Only non-zero IDs are counted, so a block with every slot empty gets this note.
            if (count == 0) sb.AppendLine("Контроллер не передал атрибуты.");
            sb.AppendLine("Исходные значения и единицы ATA зависят от производителя. Значения разных моделей напрямую не сравниваются.");
            return sb.ToString();
        }

        /// <summary>
        /// The size is 8 + 40 + 512 = 560, matching how NvmeDescriptor finds the log at 8 plus the
        /// offset; all other bytes stay zero.
        /// </summary>
        internal static byte[] NvmeQuery()
        {
            // Protocol-specific property query for the NVMe health log page (512 bytes at offset 40).
            byte[] data = new byte[560];
            Put(data, 0, 50); Put(data, 8, 3); Put(data, 12, 2); Put(data, 16, 2); Put(data, 24, 40); Put(data, 28, 512);
            return data;
        }
        /// <summary>
        /// Writes the four bytes of a 32-bit value in machine byte order.
        /// </summary>
        static void Put(byte[] data, int offset, int value) { Array.Copy(BitConverter.GetBytes(value), 0, data, offset, 4); }
        /// <summary>
        /// Accepts a reply only if returned is at least 48 and fits the buffer, and the fields at
        /// offsets 0, 4, 8 and 12 hold 48, 48, 3 and 2; the last two echo what NvmeQuery writes at
        /// the same offsets.
        /// </summary>
        internal static byte[] NvmeDescriptor(byte[] data, int returned)
        {
            if (data == null || returned < 48 || returned > data.Length || BitConverter.ToUInt32(data, 0) != 48 ||
                BitConverter.ToUInt32(data, 4) != 48 || BitConverter.ToUInt32(data, 8) != 3 || BitConverter.ToUInt32(data, 12) != 2)
                throw new IOException("Некорректный ответ журнала NVMe.");
            uint protOffset = BitConverter.ToUInt32(data, 24), protLength = BitConverter.ToUInt32(data, 28);
            // The payload offset and length read at 24 and 28 are shifted by 8 and must fit within
            // returned, and ulong arithmetic keeps the sum from wrapping. With offset 40 and
            // length 512 the log spans bytes 48 to 559, so returned must be at least 560.
            if (protOffset < 40 || protLength < 512 || 8UL + protOffset + protLength > (ulong)returned)
                throw new IOException("Неполные данные журнала NVMe.");
            // Only the first 512 bytes are copied, even when the reported length is larger.
            byte[] log = new byte[512]; Array.Copy(data, checked((int)(8 + protOffset)), log, 0, 512);
            return log;
        }
        static System.Numerics.BigInteger Counter(byte[] data, int offset)
        {
            // NVMe counters are 128-bit little-endian values; the extra zero byte keeps the
            // BigInteger positive.
            byte[] value = new byte[17]; Array.Copy(data, offset, value, 0, 16); return new System.Numerics.BigInteger(value);
        }
        /// <summary>
        /// Zero and 65535 mean no reading; otherwise 273.15 is subtracted from the Kelvin value, so
        /// 300 becomes 26.85 before one-decimal formatting.
        /// </summary>
        static string Temperature(ushort kelvin) { return kelvin == 0 || kelvin == 65535 ? "нет данных" : (kelvin - 273.15).ToString("F1", Ru) + " °C"; }
        /// <summary>
        /// Reads fixed offsets of the 512-byte log: the warning byte at 0, temperature at 1-2,
        /// spare and its threshold at 3-4, used percentage at 5, ten 16-byte counters from 32, two
        /// minute counters at 192 and 196, and eight sensors from 200.
        /// </summary>
        internal static string Nvme(byte[] data)
        {
            if (data == null || data.Length < 512) throw new IOException("Неполный журнал здоровья NVMe.");
            var sb = new StringBuilder("ЖУРНАЛ ЗДОРОВЬЯ NVMe\r\n");
            byte warning = data[0]; sb.AppendLine("Критические предупреждения: " + (warning == 0 ? "нет" : "есть") + " (0x" + warning.ToString("X2") + ")");
            string[] warnings = { "Недостаточно резервной ёмкости", "Температура вышла за допустимый порог", "Надёжность носителя снижена", "Носитель переведён в режим только чтения", "Сбой резервирования энергозависимой памяти" };
            // Bits 0 to 4 each get a named line, and bits 5 to 7 are reported together as a raw
            // mask.
            for (int i = 0; i < warnings.Length; i++) if ((warning & (1 << i)) != 0) sb.AppendLine("  • " + warnings[i]);
            if ((warning & 0xE0) != 0) sb.AppendLine("  • Дополнительные флаги предупреждений: 0x" + (warning & 0xE0).ToString("X2"));
            sb.AppendLine("Температура накопителя: " + Temperature(BitConverter.ToUInt16(data, 1)));
            sb.AppendLine("Доступный резерв: " + data[3] + " %; порог резерва: " + data[4] + " %");
            sb.AppendLine("Израсходованный ресурс: " + data[5] + " % (оценка производителя)");
            // The used percentage can exceed 100, so the note uses >= rather than equality.
            if (data[5] >= 100) sb.AppendLine("Расчётный ресурс исчерпан; это не является самостоятельным подтверждением отказа.");
            string[] names = { "Прочитано данных", "Записано данных", "Команды чтения", "Команды записи", "Занятость контроллера, минут", "Циклы питания", "Наработка, часов", "Небезопасные отключения", "Неисправимые ошибки данных", "Записи в журнале ошибок" };
            for (int i = 0; i < names.Length; i++)
            {
                System.Numerics.BigInteger raw = Counter(data, 32 + i * 16);
                sb.Append(names[i]).Append(": ");
                // The first two counters are data units, so 2000000 units times 512000 gives
                // 1024000000000 bytes, shown as 953,67 ГиБ.
                if (i < 2)
                { // NVMe data-unit counter is expressed in 1000 * 512 byte units.
                    System.Numerics.BigInteger bytes = raw * 512000;
                    // The double conversion only feeds the rounded GiB figure, and the exact byte
                    // count is printed from the BigInteger.
                    sb.Append(((double)bytes / (1024.0 * 1024 * 1024)).ToString("F2", Ru)).Append(" ГиБ (").Append(bytes.ToString(Ru)).Append(" байт)");
                }
                else sb.Append(raw.ToString(Ru));
                sb.AppendLine();
            }
            sb.AppendLine("Работа при повышенной температуре, минут: " + BitConverter.ToUInt32(data, 192));
            sb.AppendLine("Работа при критической температуре, минут: " + BitConverter.ToUInt32(data, 196));
            // Sensors reading 0 or 65535 are left out entirely rather than printed as having no
            // data.
            for (int i = 0; i < 8; i++) { ushort t = BitConverter.ToUInt16(data, 200 + i * 2); if (t != 0 && t != 65535) sb.AppendLine("Датчик температуры " + (i + 1) + ": " + Temperature(t)); }
            return sb.ToString();
        }
        /// <summary>
        /// Any code other than 0, 1 or 2 gets the undetermined label.
        /// </summary>
        internal static string Health(ushort health)
        {
            switch (health)
            {
                case 0: return "Исправен по оценке Windows";
                case 1: return "Предупреждение";
                case 2: return "Неисправен по оценке Windows";
                default: return "Состояние не определено";
            }
        }
    }
}
