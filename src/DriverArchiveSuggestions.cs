/*
 * Matches devices against a list of driver archives by file name. Each device's name, manufacturer
 * and IDs are lowercased into one text. Kind turns that text and the device class into a regex
 * alternation of archive name prefixes, and Vendor picks a vendor keyword from it. Find keeps
 * enabled archives whose name, after an optional DP_ prefix, starts with one of those prefixes,
 * drops archives whose vendor conflicts, and ranks vendor matches above type-only matches. Summary
 * builds the installed/failed text that the result dialog shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DriverBox {
    internal static class DriverArchiveSuggestions {
        public static string Summary(int installed, int failed) {
            return "Установлено драйверов: " + installed + "\nНе установлено: " + failed;
        }
        public static List<DriverArchiveSuggestion> Find(IEnumerable<DeviceItem> devices, IEnumerable<DriverArchiveRecord> archives) {
            var result = new List<DriverArchiveSuggestion>();
            // Null device lists and null entries are skipped, and Distinct stops the same device
            // from yielding its suggestions twice.
            foreach (var d in (devices ?? Enumerable.Empty<DeviceItem>()).Where(d => d != null).Distinct()) {
                // PrimaryId is appended after the hardware and compatible IDs, so it stays
                // searchable even when both lists are null.
                var ids = string.Join(" ", (d.HardwareIds ?? new List<string>()).Concat(d.CompatibleIds ?? new List<string>())) + " " + d.PrimaryId;
                var text = (d.Name + " " + d.Manufacturer + " " + ids).ToLowerInvariant();
                var prefixes = Kind(d, text);
                // A device whose type can't be classified gets no suggestions at all.
                if (prefixes == null) continue;
                var vendor = Vendor(text);
                foreach (var a in archives ?? Enumerable.Empty<DriverArchiveRecord>()) {
                    if (!a.Enabled) continue;
                    var name = a.File ?? "";
                    // Archives tagged XP, such as "DP_LAN_XP_1.7z" or "Net-XP.zip", are skipped;
                    // the tag must be followed by an underscore or a dot.
                    if (Regex.IsMatch(name, "(?:-|_)XP(?:_|\\.)", RegexOptions.IgnoreCase)) continue;
                    var rest = name.StartsWith("DP_", StringComparison.OrdinalIgnoreCase) ? name.Substring(3) : name;
                    // prefixes is an alternation such as "LAN|Net", so the pattern becomes
                    // ^(?:LAN|Net)(?:[_-]|\.). "DP_LAN_Realtek.7z" matches through rest
                    // "LAN_Realtek.7z", but "LANx.7z" does not.
                    if (!Regex.IsMatch(rest, "^(?:" + prefixes + ")(?:[_-]|\\.)", RegexOptions.IgnoreCase)) continue;
                    var archiveVendor = Vendor(rest.ToLowerInvariant());
                    // An archive naming a different vendor is dropped, and so is one naming a
                    // vendor when the device has none. A vendor-neutral archive is kept for any
                    // device.
                    if (archiveVendor != null && vendor != null && archiveVendor != vendor) continue;
                    if (archiveVendor != null && vendor == null) continue;
                    bool vendorMatch = archiveVendor != null && archiveVendor == vendor;
                    result.Add(new DriverArchiveSuggestion {
                        Device = d,
                        Archive = a,
                        Score = vendorMatch ? 2 : 1,
                        Reason = vendorMatch ? "По типу устройства и производителю · возможно подходит" : "По типу устройства · возможно подходит"
                    });
                }
            }
            // Score 2 (type and vendor) sorts before score 1, then by device name, then by archive
            // file name.
            return result.OrderByDescending(x => x.Score).ThenBy(x => x.Device.Name).ThenBy(x => x.Archive.File).ToList();
        }
        private static string Vendor(string text) {
            // Checks run in a fixed order and the first hit wins, so text containing both "intel"
            // and "nvidia" is classed intel. PCI and USB vendor IDs count the same as names.
            if (Regex.IsMatch(text, "intel|ven_8086|vid_8087")) return "intel";
            if (Regex.IsMatch(text, "nvidia|ven_10de")) return "nvidia";
            // "amd" needs a separator or a string edge on both sides, and may end before an
            // extension's dot, so words that merely contain those letters don't match; "ati "
            // needs a trailing space.
            if (Regex.IsMatch(text, "(?:^|[_\\s-])amd(?:[_\\s.-]|$)|ati |ven_1002|ven_1022")) return "amd";
            if (Regex.IsMatch(text, "realtek|ven_10ec|vid_0bda")) return "realtek";
            // These are plain substring tests, so a short keyword such as "via" also matches
            // inside longer words.
            foreach (var v in new[] { "synaptics", "elan", "alps", "cypress", "conexant", "creative", "cmedia", "thesycon", "waves", "idt", "via" }) if (text.Contains(v)) return v;
            return null;
        }
        private static string Kind(DeviceItem d, string text) {
            var cls = (d.Class ?? "").ToLowerInvariant();
            // Order matters: the Wi-Fi tests run before the generic net class, so a wireless card
            // in class net gets WLAN prefixes; "wireless" alone counts only in class net, as
            // Bluetooth adapters, mice and keyboards carry it too. The returned string is used
            // directly as a regex alternation in Find.
            if (d.IsWifi || Regex.IsMatch(text, "wi-fi|wifi|wlan|cc_0280") || cls == "net" && text.Contains("wireless")) return "WLAN-WiFi|Net";
            if (Regex.IsMatch(text, "ethernet|cc_0200")) return "LAN|Net";
            if (cls == "net") return "LAN|Net|WLAN-WiFi";
            if (cls == "bluetooth" || text.Contains("bluetooth")) return "Bluetooth|wBluetooth";
            if (cls == "display" || Regex.IsMatch(text, "cc_03[0-9a-f]{2}")) return "Display|Video|Videos";
            if (cls == "media" || Regex.IsMatch(text, "cc_040[13]|audio|аудио|звук")) return "Media|Sound|Sounds|APO";
            if (cls == "monitor") return "Monitor";
            if (cls == "camera" || cls == "image") return "Camera|WebCam|Image";
            if (cls == "printer" || cls == "printqueue") return "Printer|ThermoPrinter";
            if (cls == "biometric") return "Biometric";
            if (cls == "battery") return "Battery";
            if (text.Contains("touchpad")) return "Touchpad";
            if (cls == "mouse" || cls == "keyboard") return "MK|HID";
            if (cls == "hidclass") return "HID";
            if (cls == "usb" || Regex.IsMatch(text, "cc_0c03")) return "USB|xUSB|zUSB3";
            if (cls == "hdc") return "HDC|MassStorage";
            if (cls == "scsiadapter" || Regex.IsMatch(text, "cc_01[0-9a-f]{2}")) return "SCSIAdapter|MassStorage|HDC";
            if (cls == "ports") return "Ports";
            if (cls == "system" || Regex.IsMatch(text, "cc_060[0-9a-f]|chipset")) return "Chipset|System";
            if (cls == "softwarecomponent") return "SoftComp";
            return null;
        }
    }
}
