/*
 * Reads the four-part file version of a Windows PE executable by walking its headers directly. It
 * goes from the DOS header to the PE header, then to the resource data directory and the section
 * table, and finally through three levels of the resource directory to the first RT_VERSION
 * language entry. Offset turns relative virtual addresses into file offsets through the section
 * table, and Entry picks one entry from a resource directory level. Any structure that does not
 * match throws IOException, so callers get either a version string or an exception.
 */
using System;
using System.IO;
namespace DriverBox
{
    static class PeVersionReader
    {
        public static string Read(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadUInt16() != 0x5A4D) throw new IOException("Установщик не является PE-файлом.");
                // The 32-bit value at 0x3C of the DOS header holds the file offset of the PE
                // signature.
                stream.Position = 0x3C; uint peOffset = reader.ReadUInt32();
                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x4550u) throw new IOException("Неверный заголовок PE.");
                reader.ReadUInt16(); ushort sectionCount = reader.ReadUInt16();
                if (sectionCount == 0 || sectionCount > 96) throw new IOException("Неверные секции PE.");
                // The COFF header follows the 4-byte signature. Its optional-header size sits 16
                // bytes into it, at peOffset+20, and the optional header itself starts at
                // peOffset+24.
                stream.Position = peOffset + 20; ushort optionalSize = reader.ReadUInt16();
                uint optional = peOffset + 24; stream.Position = optional; ushort magic = reader.ReadUInt16();
                if (magic != 0x10B && magic != 0x20B) throw new IOException("Неверный формат PE.");
                // Data directories begin at 96 bytes for PE32 and at 112 bytes for PE32+. The
                // extra 16 bytes skip the export and import entries to reach the resource entry's
                // RVA.
                stream.Position = optional + (magic == 0x10B ? 96u : 112u) + 16;
                uint resourceRva = reader.ReadUInt32();
                var sections = new Section[sectionCount];
                for (int i = 0; i < sectionCount; i++)
                {
                    // Section headers follow the optional header, 40 bytes each. Skipping the
                    // 8-byte name leaves VirtualSize, VirtualAddress, SizeOfRawData and
                    // PointerToRawData in that order.
                    stream.Position = optional + optionalSize + i * 40 + 8;
                    uint virtualSize = reader.ReadUInt32(), virtualAddress = reader.ReadUInt32(), rawSize = reader.ReadUInt32();
                    sections[i] = new Section { Start = virtualAddress, Length = Math.Max(virtualSize, rawSize), Offset = reader.ReadUInt32() };
                }
                long resources = Offset(resourceRva, sections, stream.Length);
                // Type ID 16 is RT_VERSION. A set high bit marks a subdirectory, whose offset from
                // the resource root is given by the low 31 bits.
                uint named = Entry(reader, resources, 0, 16);
                if ((named & 0x80000000u) == 0) throw new IOException("Нет каталога RT_VERSION.");
                uint language = Entry(reader, resources, named & 0x7fffffffu, null);
                if ((language & 0x80000000u) == 0) throw new IOException("Нет языка RT_VERSION.");
                // The third level must be a data entry. Its offset leads to the RVA and size of
                // the version block.
                uint data = Entry(reader, resources, language & 0x7fffffffu, null);
                if ((data & 0x80000000u) != 0) throw new IOException("Неверный ресурс версии.");
                stream.Position = resources + data; uint entryRva = reader.ReadUInt32(), size = reader.ReadUInt32();
                long version = Offset(entryRva, sections, stream.Length);
                // The UTF-16 key starts 6 bytes into the block, after the length and type fields,
                // and is read for at most 64 characters.
                stream.Position = version + 6; string key = ""; for (int i = 0; i < 64; i++) { ushort ch = reader.ReadUInt16(); if (ch == 0) break; key += (char)ch; }
                if (key != "VS_VERSION_INFO") throw new IOException("Неверные данные версии.");
                // Rounds up to a 4-byte boundary. For example, position 0x2E becomes 0x30, where
                // the fixed-info signature is expected.
                stream.Position = (stream.Position + 3) & ~3L;
                if (stream.Position + 16 > version + size || reader.ReadUInt32() != 0xFEEF04BDu) throw new IOException("Нет фиксированной версии установщика.");
                reader.ReadUInt32();
                uint msVersion = reader.ReadUInt32(), lsVersion = reader.ReadUInt32();
                return new Version((int)(msVersion >> 16), (int)(msVersion & 0xffff), (int)(lsVersion >> 16), (int)(lsVersion & 0xffff)).ToString();
            }
        }
        /// <summary>
        /// Returns the offset from the first section whose range holds the RVA. Length uses the
        /// larger of the virtual size and the raw size.
        /// </summary>
        static long Offset(uint rva, Section[] sections, long fileLength)
        {
            foreach (var section in sections)
                if (rva >= section.Start && rva - section.Start < section.Length)
                {
                    long offset = (long)section.Offset + rva - section.Start;
                    if (offset < fileLength) return offset;
                }
            throw new IOException("Ресурс PE выходит за границы файла.");
        }
        static uint Entry(BinaryReader reader, long root, uint directory, uint? wanted)
        {
            reader.BaseStream.Position = root + directory + 12;
            // The count adds the named and ID entries. Entries start 16 bytes into the directory,
            // 8 bytes each. When wanted is null, the first entry is returned.
            int count = reader.ReadUInt16() + reader.ReadUInt16();
            if (count > 4096) throw new IOException("Неверный каталог ресурсов.");
            for (int i = 0; i < count; i++)
            {
                reader.BaseStream.Position = root + directory + 16 + i * 8L;
                uint name = reader.ReadUInt32(), value = reader.ReadUInt32();
                if (wanted == null || name == wanted.Value) return value;
            }
            throw new IOException("В установщике нет ресурса версии.");
        }
        sealed class Section { public uint Start, Length, Offset; }
    }
}
