/*
 * Checks the disk-safety rules: which disks may be overwritten, how two disk records are matched,
 * and that the path check refuses a missing disk or a blank path.
 */
using System.IO;
using Xunit;

namespace DriverBox.Tests
{
    public class DiskToolsTests
    {
        /// <summary>
        /// Builds a 32,000,000,000-byte disk whose bus is USB when external and SATA otherwise;
        /// only the number, serial and two flags vary.
        /// </summary>
        static DiskTools.Disk Disk(int number, string serial, bool external, bool protect = false)
        {
            return new DiskTools.Disk { Number = number, Model = "USB Flash", Serial = serial, Bus = external ? "USB" : "SATA", Bytes = 32000000000, External = external, Protected = protect };
        }

        [Fact]
        public void OnlyExternalUnprotectedDisksMayBeOverwritten()
        {
            Assert.False(DiskTools.CanOverwrite(null));
            Assert.False(DiskTools.CanOverwrite(Disk(0, "A1", false)));
            Assert.False(DiskTools.CanOverwrite(Disk(1, "A1", true, true)));
            Assert.True(DiskTools.CanOverwrite(Disk(2, "A1", true)));
        }

        [Fact]
        public void TheSameDiskIsFoundBySerialAndWithoutOneByNumber()
        {
            // A matching serial makes two records the same disk even when their numbers differ.
            Assert.True(DiskTools.SameDisk(Disk(2, "A1", true), Disk(3, "A1", true)));
            Assert.False(DiskTools.SameDisk(Disk(2, "A1", true), Disk(2, "B2", true)));
            // With no serial on either side the match falls back to the disk number, and an empty
            // serial counts the same as null.
            Assert.True(DiskTools.SameDisk(Disk(2, "", true), Disk(2, null, true)));
            Assert.False(DiskTools.SameDisk(Disk(2, "", true), Disk(3, "", true)));
            Assert.False(DiskTools.SameDisk(null, Disk(2, "A1", true)));
        }

        [Fact]
        public void PathCheckRefusesWithoutDiskOrPath()
        {
            Assert.Throws<IOException>(() => DiskTools.RequirePathOnDisk(Path.GetTempPath(), null));
            Assert.Throws<IOException>(() => DiskTools.RequirePathOnDisk(" ", Disk(2, "A1", true)));
        }
    }
}
