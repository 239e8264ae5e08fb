/*
 * Collects display names of installed programs from the registry uninstall keys, optionally adds
 * MSIX package names reported by a PowerShell child process, and decides whether a catalogue app
 * matches any of them. Matching tolerates version, bitness and parenthesised suffixes, and known
 * built-in apps also match through alias expressions. Alongside this, LatestProgress collapses
 * bursts of UI updates so only the newest pending one runs. Mirrors swaps a URL between the CDN
 * host and the origin host. WifiStatus uses the native WLAN API to check whether a given profile
 * is connected and its adapter has a usable address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DriverBox
{
    internal static class InstalledPrograms
    {
        /// <summary>
        /// Names are gathered in order: registry entries first, then package names. Nothing is
        /// de-duplicated, so the same program can appear more than once, which Matches tolerates
        /// because a single hit is enough.
        /// </summary>
        public static List<string> ReadNames(bool includeAppx)
        {
            var names = new List<string>();
            var hives = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            // Every hive is read through both the 64-bit and the 32-bit view, giving four passes,
            // so entries written by 32-bit installers under the redirected key are also seen.
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (var hive in hives)
                foreach (var view in views)
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // A view without an uninstall key is skipped rather than treated as an
                        // error.
                        if (uninstall == null)
                            continue;
                        foreach (var id in uninstall.GetSubKeyNames())
                            using (var item = uninstall.OpenSubKey(id))
                            {
                                // The subkey can be null if it disappears between enumeration and
                                // opening. Entries without a non-blank string DisplayName are
                                // ignored.
                                var name = item == null ? null : item.GetValue("DisplayName") as string;
                                if (!string.IsNullOrWhiteSpace(name))
                                    names.Add(name);
                            }
                    }
            if (includeAppx)
            {
                // PowerShell is started by its full path under the system folder, not found
                // through PATH. Output encoding is set to UTF-8 on both sides so non-ASCII package
                // names decode correctly.
                var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                    "-NoProfile -NonInteractive -Command \"[Console]::OutputEncoding = [Text.Encoding]::UTF8; $ErrorActionPreference = 'Stop'; Get-AppxPackage | Select-Object -ExpandProperty Name\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (var process = Process.Start(info))
                {
                    // Both redirected streams are drained asynchronously before waiting, so the
                    // child cannot block on a full pipe and hold WaitForExit until the timeout.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    // After 30 seconds the process is killed and an IOException is thrown, so no
                    // package names are returned.
                    if (!process.WaitForExit(30000))
                    {
                        process.Kill();
                        throw new IOException("Не удалось проверить установленные MSIX-программы: превышено время ожидания.");
                    }
                    // The error stream is only awaited so it is fully drained; its text is
                    // discarded. With ErrorActionPreference set to Stop, a failing Get-AppxPackage
                    // yields a non-zero exit code, which is rejected next.
                    error.GetAwaiter().GetResult();
                    if (process.ExitCode != 0)
                        throw new IOException("Не удалось проверить установленные MSIX-программы.");
                    // Each output line is one package name; blank lines from CRLF splitting are
                    // dropped.
                    names.AddRange(output.GetAwaiter().GetResult().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            return names;
        }

        public static bool Matches(AppItem app, IEnumerable<string> names)
        {
            // A null app or a blank app name never matches anything.
            if (app == null || string.IsNullOrWhiteSpace(app.Name))
                return false;
            string name = app.Name.Trim();
            string nameExpression = null;
            // Alias expressions are chosen only for built-in apps, keyed by the lower-cased
            // trimmed name. Every other app uses its escaped literal name.
            if (app.Builtin)
                switch (name.ToLowerInvariant())
                {
                    case "7-zip": nameExpression = "7[- ]?zip"; break;
                    case "potplayer": nameExpression = "potplayer(?:-64 bit)?"; break;
                    case "яндекс браузер": nameExpression = "(?:yandex(?: browser)?|яндекс(?: браузер)?)"; break;
                    case "мойофис стандарт": nameExpression = "(?:мойофис стандарт(?:ный)?(?:[.]? домашняя версия)?|myoffice standard(?: home edition)?)"; break;
                    case "р7-офис": nameExpression = "(?:р7[- ]офис|r7[- ]office)(?:[.]? редакторы)?"; break;
                    case "kaspersky standard": nameExpression = "kaspersky(?: standard)?"; break;
                    case "kaspersky plus": nameExpression = "kaspersky plus"; break;
                    case "suite":
                    case "officesuite":
                        nameExpression = "(?:officesuite|mobioffice|suite)";
                        break;
                }
            foreach (string rawInstalled in names)
            {
                // Null entries are treated as empty strings, so they can only match patterns that
                // accept an empty name.
                string installed = (rawInstalled ?? "").Trim();
                if (string.Equals(name, installed, StringComparison.OrdinalIgnoreCase))
                    return true;
                // The name part must be followed by nothing or by repeated version, parenthesised
                // or bitness suffixes. Example: built-in "7-Zip" gives "7[- ]?zip", which matches
                // "7-Zip 23.01 (x64)": " 23.01" fits the version part and " (x64)" fits the
                // parenthesis part. "7-Zip Tools" does not match.
                string pattern = "^(?:" + (nameExpression ?? Regex.Escape(name)) + ")(?:\\s+v?\\d[\\d.]*|\\s*\\([^)]*\\)|\\s+(?:x64|x86|64-bit|32-bit))*$";
                if (Regex.IsMatch(installed, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    return true;
                // Package identifiers have no spaces, so this extra check lets the OfficeSuite
                // aliases accept an optional "MobiSystems." prefix and an optional "Desktop"
                // suffix.
                if (app.Builtin && IsOfficeSuiteName(name) &&
                    Regex.IsMatch(installed, @"^(?:MobiSystems\.)?(?:OfficeSuite|MobiOffice)(?:Desktop)?$", RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool IsOfficeSuiteName(string name)
        {
            return name.Equals("Suite", StringComparison.OrdinalIgnoreCase)
                || name.Equals("OfficeSuite", StringComparison.OrdinalIgnoreCase);
        }
    }

    // At most one UI update waits while another is being delivered, so the queue cannot grow.
    internal sealed class LatestProgress
    {
        /// <summary>
        /// _latest is non-null exactly while a delivery is posted but has not yet taken its update.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Action<Action> _post;
        private Action _latest;

        public LatestProgress(Action<Action> post)
        {
            _post = post;
        }

        /// <summary>
        /// Only the first Report after a delivery has started calls _post. Later calls just
        /// overwrite _latest. Example: Report(A), then Report(B) before the posted delegate runs,
        /// means one delivery that runs B only. The delegate clears _latest under the lock and runs
        /// the update outside it, so the update may call Report again without deadlocking.
        /// </summary>
        public void Report(Action update)
        {
            lock (_gate)
            {
                bool delivering = _latest != null;
                _latest = update;
                if (delivering)
                    return;
            }
            _post(delegate
            {
                Action current;
                lock (_gate)
                {
                    current = _latest;
                    _latest = null;
                }
                current();
            });
        }
    }

    internal static class Mirrors
    {
        public const string OriginHost = "downloads.example";
        public const string CdnHost = "cdn.downloads.example";
        public const string ApiHost = "api.downloads.example";

        /// <summary>
        /// Returns the same URL with the CDN and origin hosts swapped, compared case-insensitively,
        /// keeping scheme, path and query. Relative or unparsable URLs and any other host give
        /// null.
        /// </summary>
        public static string Alternate(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            if (uri.Host.Equals(CdnHost, StringComparison.OrdinalIgnoreCase))
            {
                UriBuilder builder = new UriBuilder(uri);
                builder.Host = OriginHost;
                return builder.Uri.AbsoluteUri;
            }
            if (uri.Host.Equals(OriginHost, StringComparison.OrdinalIgnoreCase))
            {
                UriBuilder builder = new UriBuilder(uri);
                builder.Host = CdnHost;
                return builder.Uri.AbsoluteUri;
            }
            return null;
        }
    }

    internal static class WifiStatus
    {
        /// <summary>
        /// Sequential Unicode layout mirrors the native interface record: a GUID, a 256-character
        /// description and an integer state. Its marshalled size is the stride used to walk the
        /// list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct InterfaceInfo
        {
            public Guid Id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            public int State;
        }

        [DllImport("wlanapi.dll")]
        private static extern uint WlanOpenHandle(uint version, IntPtr reserved, out uint negotiated, out IntPtr handle);
        [DllImport("wlanapi.dll")]
        private static extern uint WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);
        [DllImport("wlanapi.dll")]
        private static extern uint WlanQueryInterface(IntPtr handle, ref Guid id, int opcode, IntPtr reserved,
            out uint size, out IntPtr data, out int type);
        [DllImport("wlanapi.dll")]
        private static extern uint WlanCloseHandle(IntPtr handle, IntPtr reserved);
        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr data);

        public static bool HasActiveNetworkAddress()
        {
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up)
                    continue;
                foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)
                {
                    IPAddress address = unicast.Address;
                    if (IPAddress.IsLoopback(address))
                        continue;
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        byte[] b = address.GetAddressBytes();
                        if (b[0] != 0 && !(b[0] == 169 && b[1] == 254))
                            return true;
                    }
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only if a connected wireless interface uses exactly this profile name,
        /// compared case-sensitively, and its matching adapter is up with a usable address. Native
        /// failures throw Win32Exception with the returned code.
        /// </summary>
        public static bool IsReady(string profile)
        {
            uint version;
            IntPtr handle;
            uint result = WlanOpenHandle(2, IntPtr.Zero, out version, out handle);
            if (result != 0) throw new Win32Exception((int)result);
            try
            {
                IntPtr list;
                result = WlanEnumInterfaces(handle, IntPtr.Zero, out list);
                if (result != 0) throw new Win32Exception((int)result);
                try
                {
                    // The native list begins with two 32-bit counters, so the array starts at
                    // offset 8. Item i lies at 8 + i × structSize.
                    int count = Marshal.ReadInt32(list);
                    int structSize = Marshal.SizeOf(typeof(InterfaceInfo));
                    for (int i = 0; i < count; i++)
                    {
                        InterfaceInfo info = (InterfaceInfo)Marshal.PtrToStructure(
                            IntPtr.Add(list, 8 + i * structSize), typeof(InterfaceInfo));
                        if (info.State != 1) // only a fully connected wireless interface counts
                            continue;
                        uint dataSize;
                        IntPtr data;
                        int type;
                        // Opcode 7 asks for the connection attributes read below. The buffer is
                        // freed in finally, even when the loop continues or returns.
                        result = WlanQueryInterface(handle, ref info.Id, 7, IntPtr.Zero, out dataSize, out data, out type);
                        if (result != 0) throw new Win32Exception((int)result);
                        try
                        {
                            // WLAN_CONNECTION_ATTRIBUTES: state, connection mode, then the profile name.
                            if (dataSize < 520 || Marshal.ReadInt32(data) != 1)
                                continue;
                            // The profile name is read as 256 UTF-16 characters starting after the
                            // two leading integers. That is 8 + 512 bytes, hence the 520-byte
                            // minimum; trailing NULs are trimmed before comparison.
                            string ssid = Marshal.PtrToStringUni(IntPtr.Add(data, 8), 256).TrimEnd('\0');
                            if (!string.Equals(profile, ssid, StringComparison.Ordinal))
                                continue;
                            // The adapter must also have a usable address.
                            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
                            {
                                Guid networkId;
                                // Wireless and .NET interfaces are paired by GUID. If the paired
                                // adapter is not up, break abandons it and the next wireless
                                // interface is tried.
                                if (!Guid.TryParse(network.Id, out networkId) || networkId != info.Id)
                                    continue;
                                if (network.OperationalStatus != OperationalStatus.Up)
                                    break;
                                foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)
                                {
                                    IPAddress address = unicast.Address;
                                    if (IPAddress.IsLoopback(address))
                                        continue;
                                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        byte[] b = address.GetAddressBytes();
                                        if (b[0] != 0 && !(b[0] == 169 && b[1] == 254))
                                            return true;
                                    }
                                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal)
                                        return true;
                                }
                            }
                        }
                        finally { WlanFreeMemory(data); }
                    }
                    // Reached when no connected interface has this profile together with a usable
                    // address.
                    return false;
                }
                finally { WlanFreeMemory(list); }
            }
            finally { WlanCloseHandle(handle, IntPtr.Zero); }
        }
    }

    internal static class Edition
    {
        /// <summary>
        /// Compile-time edition flag and display name.
        /// </summary>
        public const bool IsPublic = true;
        public const string Name = "Для всех";
    }
}
