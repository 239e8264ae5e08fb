/*
 * Plain data records carry scanned driver packages, detected devices, install outcomes, web search
 * hits, catalog entries and app entries between parts of the program. Alongside them are a
 * grid-painted panel, a helper that hands account and Office pages to the default browser, and an
 * accent-colour source read from the desktop window manager with a registry fallback. A static
 * path table places every data file relative to the executable's folder, and SafeName turns
 * arbitrary text into a usable file or folder name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;

namespace DriverBox {
    internal sealed class InfPackage {
        public string Path;
        public string FileName;
        public string Folder;
        public string Class;
        public string Provider;
        public string VersionText;
        public Version Version;
        public DateTime? Date;
        public string CabPath;
        public string Kind;
        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check unless
        /// something assigns null.
        /// </summary>
        public List<string> HardwareIds = new List<string>();
    }
    internal sealed class DeviceItem {
        public string Name;
        public string InstanceId;
        public string Class;
        public string Status;
        public int Problem;
        public string ProblemText;
        public bool IsWifi;
        public string PrimaryId;
        public string CurrentVer;
        public DateTime? CurrentDate;
        public string CurrentProv;
        public string CurrentInf;
        /// <summary>
        /// Both id lists start empty; Package stays null until something assigns a matching
        /// InfPackage.
        /// </summary>
        public List<string> HardwareIds = new List<string>();
        public List<string> CompatibleIds = new List<string>();
        public string Manufacturer;
        public InfPackage Package;
        public string Action;
    }
    internal sealed class InstallResult {
        public bool Ok;
        public bool Reboot;
        public int Code;
        public string Output;
    }
    internal sealed class VidPid {
        public string Bus;
        public string Vendor;
        public string Device;
        /// <summary>
        /// Any Bus other than exactly "USB", including null, takes the PCI form. Bus "USB", Vendor
        /// "1234", Device "ABCD" gives "VID_1234 PID_ABCD"; Bus "PCI" gives "VEN_1234 DEV_ABCD".
        /// </summary>
        public string Query { get { return Bus == "USB" ? "VID_" + Vendor + " PID_" + Device : "VEN_" + Vendor + " DEV_" + Device; } }
        /// <summary>
        /// Same USB-or-else split as Query. The example ids give "USB_VID_1234_ABCD" or
        /// "PCI_VEN_1234_ABCD".
        /// </summary>
        public string FolderName { get { return (Bus == "USB" ? "USB_VID_" : "PCI_VEN_") + Vendor + "_" + Device; } }
        public override string ToString() { return Query; }
    }
    internal sealed class SearchHit {
        public string Title;
        public string Source;
        public string Url;
        public bool DirectArchive;
        public string CatalogUpdateId; // update package inside Microsoft Update Catalog
        public string Size;
    }
    internal sealed class CatalogEntry {
        public string Path;
        public string Inf;
        public string InfFullPath;
        public string Provider;
        public string Class;
        public string Version;
        public string Date;
        public string Name;
        public long WriteTicks;
        public long Length;
        public List<string> HardwareIds = new List<string>();
        public string Kind;
        public string CabPath;
    }
    internal sealed class AppItem {
        public string Name;
        public string Path;
        public string Args;
        public string Url;
        public string FileName;
        public bool Builtin;
        public string Role;
        public string Size;
    }
    internal sealed class DriverArchiveRecord {
        public string File;
        public bool Enabled;
    }
    internal sealed class DriverArchiveSuggestion {
        public DeviceItem Device;
        public DriverArchiveRecord Archive;
        public int Score;
        public string Reason;
    }

    // "notebook" sheet background: solid fill with a 20px grid
    // and a pink margin line at x=62 that overrides the grid colors there
    internal sealed class NotebookTableLayoutPanel : TableLayoutPanel {
        public bool DarkTheme { get; set; }
        public NotebookTableLayoutPanel() {
            // Double buffering plus ResizeRedraw make a resize repaint the whole grid instead of
            // only the newly exposed strip, so stale lines are not left behind.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
            // The base call fills the back colour first, so the lines drawn next land on top of
            // it.
            base.OnPaintBackground(e);
            Color gridColor = DarkTheme ? Color.FromArgb(55, 28, 143, 174) : Color.FromArgb(82, 159, 202, 232);
            Color gridBold = DarkTheme ? Color.FromArgb(95, 36, 185, 216) : Color.FromArgb(118, 116, 174, 216);
            using (Pen normal = new Pen(gridColor), bold = new Pen(gridBold)) {
                // Lines fall every 20 px; every fifth one, at 0, 100, 200 and so on, uses the bold
                // pen.
                for (int x = 0; x < ClientSize.Width; x += 20)
                    e.Graphics.DrawLine(x % 100 == 0 ? bold : normal, x, 0, x, (float)ClientSize.Height);
                for (int y = 0; y < ClientSize.Height; y += 20)
                    e.Graphics.DrawLine(y % 100 == 0 ? bold : normal, 0, y, (float)ClientSize.Width, y);
            }
            // Drawn last and 2 px wide, so at x=62 it sits over the fill and near the grid line at
            // 60.
            using (Pen margin = new Pen(DarkTheme ? Color.FromArgb(180, 236, 65, 122) : Color.FromArgb(170, 218, 92, 105), 2f))
                e.Graphics.DrawLine(margin, 62, 0, 62, (float)ClientSize.Height);
        }
    }

    // Microsoft (Live) account and Office web pages. These open a browser;
    // they do not sign in or install anything (the app never sees credentials).
    internal static class OfficeWeb {
        public const string SignupUrl = "https://signup.live.com/signup?lic=1";
        public const string SetupUrl = "https://setup.office.com";
        public static void OpenSignup() { Open(SignupUrl); }
        public static void OpenOfficeSetup() { Open(SetupUrl); }
        public static void Open(string url) {
            // Null or empty input falls back to the signup page rather than starting a process
            // with no target.
            if (string.IsNullOrEmpty(url)) url = SignupUrl;
            // UseShellExecute lets the shell open the URL with the default browser instead of
            // treating it as an executable path; any failure is shown in a message box and not
            // rethrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Microsoft Office"); }
        }
    }

    internal static class OsTheme {
        // DWM composition color (ARGB packed) = user's system accent color
        [DllImport("dwmapi.dll")]
        static extern int DwmGetColorizationColor(out uint pcrColorization, out bool pfOpaqueBlend);

        /// <summary>
        /// Tries the DWM call, then the DWM registry value, then the system highlight colour; any
        /// exception in the first two steps only moves on to the next.
        /// </summary>
        public static Color Accent() {
            try {
                uint col; bool opaque;
                // A return of 0 means success; a colour of 0 is treated as "no value" and falls
                // through to the registry.
                if (DwmGetColorizationColor(out col, out opaque) == 0 && col != 0)
                    return FromArgb(col);
            } catch { }
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM")) {
                    if (k != null) {
                        object v = k.GetValue("ColorizationColor");
                        // A registry DWORD comes back boxed as int, so colours with the top alpha
                        // bit set arrive negative; the unchecked cast keeps the same 32 bits.
                        if (v is int) return FromArgb(unchecked((uint)(int)v));
                        if (v is uint) return FromArgb((uint)v);
                    }
                }
            } catch { }
            return SystemColors.Highlight;
        }

        // Darker, fully opaque variant for large surfaces/bars; keeps hue
        public static Color AccentBar() {
            Color a = Accent();
            // Each channel is scaled by 0.82 and alpha is forced to 255; e.g. red 200 becomes 164.
            return Color.FromArgb(255, Darken(a, 0.18));
        }

        public static Color OnAccent() {
            Color a = AccentBar();
            // Rec. 709 luma weights on the darkened bar colour. A base accent of (0,120,215)
            // darkens to (0,98,176), giving about 0.32, so light text is chosen; a white accent
            // darkens to 209 per channel, about 0.82, so dark text is chosen.
            double lum = (0.2126 * a.R + 0.7152 * a.G + 0.0722 * a.B) / 255.0;
            return lum > 0.55 ? Color.FromArgb(20, 20, 22) : Color.FromArgb(250, 250, 252);
        }

        public static Color OnAccentMuted() {
            Color t = OnAccent();
            // Same text colour at alpha 210 of 255, for secondary labels.
            return Color.FromArgb(210, t.R, t.G, t.B);
        }

        static Color FromArgb(uint argb) {
            int a = (int)((argb >> 24) & 0xFF);
            int r = (int)((argb >> 16) & 0xFF), g = (int)((argb >> 8) & 0xFF), b = (int)(argb & 0xFF);
            // Alpha below 80 is raised to fully opaque so a faint colorization value still gives a
            // visible colour; e.g. 0x40 becomes 255.
            if (a < 80) a = 255;
            return Color.FromArgb(a, r, g, b);
        }

        static Color Darken(Color c, double amount) {
            return Color.FromArgb(c.A,
                (int)(c.R * (1 - amount)), (int)(c.G * (1 - amount)), (int)(c.B * (1 - amount)));
        }
    }

    internal static class Paths {
        /// <summary>
        /// Each property recomputes from the base directory on every read; nothing is cached, and
        /// no folder is created here.
        /// </summary>
        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string DriverDir { get { return Path.Combine(AppDir, "driver"); } }
        public static string AppsFile { get { return Path.Combine(AppDir, "apps.json"); } }
        public static string CatalogFile { get { return Path.Combine(DriverDir, "catalog.json"); } }
        public static string RegistryFile { get { return Path.Combine(DriverDir, "registry.json"); } }
        public static string CabsDir { get { return Path.Combine(DriverDir, "cabs"); } }
        // downloaded software (separate from the driver pool)
        public static string SoftDir { get { return Path.Combine(AppDir, "soft"); } }
        public static string SoftCatalogFile { get { return Path.Combine(AppDir, "soft.json"); } }
        public static string YandexSourceFile { get { return Path.Combine(SoftDir, ".yandex-source"); } }
        public static string ThemeFile { get { return Path.Combine(AppDir, "data", "theme.txt"); } }
        public static string WifiSettingsFile { get { return Path.Combine(AppDir, "data", "wifi.dat"); } }
        public static string UsageFile { get { return Path.Combine(AppDir, "data", "usage.dat"); } }
        public static string LicenseFile { get { return Path.Combine(AppDir, "data", "license.dat"); } }
        /// <summary>
        /// Control characters and the characters reserved in Windows file names become '_', then
        /// leading and trailing dots and spaces are removed. For example, " a:b. " becomes "a_b".
        /// </summary>
        public static string SafeName(string raw, int max = 48) {
            if (string.IsNullOrWhiteSpace(raw)) return "Unknown";
            var sb = new StringBuilder();
            foreach (char c in raw.Trim()) {
                if (c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0) sb.Append('_');
                else sb.Append(c);
            }
            string s = sb.ToString().Trim('.', ' ');
            // Input made only of dots and spaces trims to empty and becomes "Unknown".
            if (s.Length == 0) s = "Unknown";
            // After the cut only whitespace is trimmed, so a name cut to end in dots keeps them.
            if (s.Length > max) s = s.Substring(0, max).Trim();
            return s;
        }
    }
}
