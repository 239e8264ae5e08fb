/*
 * Checks that archive suggestions go by device class, not by words in the name: a Bluetooth
 * adapter and a mouse both named "Wireless" must not get the WLAN-WiFi archives.
 */
using System.Linq;
using Xunit;

namespace DriverBox.Tests
{
    public class DriverArchiveSuggestionsTests
    {
        [Fact]
        public void WirelessBluetoothAndInputDevicesGetTheirOwnArchivesNotWiFi()
        {
            var bluetooth = new DeviceItem { Name = "Intel(R) Wireless Bluetooth(R)", Class = "Bluetooth" };
            var mouse = new DeviceItem { Name = "Wireless Mouse", Class = "Mouse" };
            var archives = new[] { "DP_WLAN-WiFi_Intel.7z", "DP_WLAN-WiFi_24.1.7z", "DP_Bluetooth_Intel.7z", "DP_MK_24.1.7z" }
                .Select(file => new DriverArchiveRecord { File = file, Enabled = true });
            var found = DriverArchiveSuggestions.Find(new[] { bluetooth, mouse }, archives);
            // The expected pairs follow the device order passed to Find.
            Assert.Equal(new[] { "Intel(R) Wireless Bluetooth(R): DP_Bluetooth_Intel.7z", "Wireless Mouse: DP_MK_24.1.7z" },
                found.Select(s => s.Device.Name + ": " + s.Archive.File));
        }
    }
}
