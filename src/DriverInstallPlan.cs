/*
 * Splits devices into a network group and a remaining group, so Run can install network drivers,
 * connect Wi-Fi, and then install the rest, in that order.
 */
using System;
using System.Collections.Generic;

namespace DriverBox
{
    // Installs the network drivers first, then connects Wi-Fi, then installs the rest.
    internal sealed class DriverInstallPlan
    {
        public readonly List<DeviceItem> Network = new List<DeviceItem>();
        public readonly List<DeviceItem> Remaining = new List<DeviceItem>();

        /// <summary>
        /// Three passes keep input order within each group. Network devices with a package go
        /// first; other devices with a package go to Remaining, followed by devices with no
        /// package. Null entries are dropped.
        /// </summary>
        public DriverInstallPlan(IList<DeviceItem> devices)
        {
            if (devices == null)
                return;
            foreach (var device in devices)
                if (device != null && device.Package != null && IsNetwork(device))
                    Network.Add(device);
            foreach (var device in devices)
                if (device != null && device.Package != null && !IsNetwork(device))
                    Remaining.Add(device);
            foreach (var device in devices)
                if (device != null && device.Package == null)
                    Remaining.Add(device);
        }

        /// <summary>
        /// install is called twice even when a list is empty, and connectWifi runs between the two
        /// calls regardless of what the first install did.
        /// </summary>
        public void Run(Action<List<DeviceItem>> install, Action connectWifi)
        {
            install(Network);
            connectWifi();
            install(Remaining);
        }

        /// <summary>
        /// Any one of these is enough: the Wi-Fi flag, device class "Net", or package class "Net",
        /// all ignoring case. Otherwise a hardware id must match the pattern. For example,
        /// "PCI\VEN_8086&amp;DEV_1234&amp;CC_0280" matches, but "&amp;CC_0300" or a USB id does
        /// not. The class code must end the id with four or six hex digits.
        /// </summary>
        internal static bool IsNetwork(DeviceItem device)
        {
            if (device.IsWifi || string.Equals(device.Class, "Net", StringComparison.OrdinalIgnoreCase)
                || (device.Package != null && string.Equals(device.Package.Class, "Net", StringComparison.OrdinalIgnoreCase)))
                return true;
            // A PCI class code 02xx in the hardware ID marks a network controller.
            foreach (var hardwareId in device.HardwareIds ?? new List<string>())
                if (System.Text.RegularExpressions.Regex.IsMatch(hardwareId ?? "",
                        @"^PCI\\.*&CC_02[0-9A-F]{2}(?:[0-9A-F]{2})?$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
            return false;
        }
    }
}
