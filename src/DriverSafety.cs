/*
 * Gates driver installs, and every rejection is raised as an IOException. BeforeInstall needs a
 * device, reads the INF, refuses firmware, and verifies signatures. If the device already has a
 * working, non-basic driver, the candidate must also win on Windows rank, then date, then version.
 * CheckMetadata separately checks the build range, architecture and, for OEM packages, the PC's
 * manufacturer and model. setupapi finds the INF's catalog, and wintrust then checks every
 * non-catalog file in the INF's folder against that catalog.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace DriverBox
{
    internal static class DriverSafety
    {
        /// <summary>
        /// A package is firmware if its class is Firmware, the name contains BIOS, UEFI or firmware
        /// as a whole word, or the ID starts with UEFI\. A null name or ID counts as empty.
        /// </summary>
        public static bool IsFirmware(string cls, string name, string id)
        {
            return string.Equals(cls, "Firmware", StringComparison.OrdinalIgnoreCase) ||
                   Regex.IsMatch(name ?? "", @"\b(BIOS|UEFI|firmware)\b", RegexOptions.IgnoreCase) ||
                   (id ?? "").StartsWith("UEFI\\", StringComparison.OrdinalIgnoreCase);
        }

        internal static void CheckMetadata(InfPackage package, OsInfo os)
        {
            if (package == null || os == null)
                throw new IOException("Нет сведений о пакете или Windows.");
            // A MinBuild or MaxBuild of 0 means no bound; e.g. MinBuild 19041 rejects build 17763.
            // Architecture is skipped when empty or "mixed-or-unspecified"; otherwise it is
            // compared case-insensitively with os.Arch.
            if ((package.MinBuild > 0 && os.Build < package.MinBuild) ||
                (package.MaxBuild > 0 && os.Build > package.MaxBuild) ||
                (!string.IsNullOrWhiteSpace(package.Architecture) &&
                 package.Architecture != "mixed-or-unspecified" &&
                 !package.Architecture.Equals(os.Arch, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Пакет не соответствует сборке или архитектуре Windows.");
            // Machine detection runs only for packages that name an OEM manufacturer or model.
            if (!string.IsNullOrWhiteSpace(package.OemManufacturer) ||
                !string.IsNullOrWhiteSpace(package.OemModel))
                CheckMachine(package, MachineInfo.Detect());
        }

        internal static void CheckMachine(InfPackage package, MachineInfo machine)
        {
            // A missing MachineInfo fails the OEM check rather than passing it. Manufacturer and
            // model are each compared only when the package sets them.
            if (machine == null ||
                (!string.IsNullOrWhiteSpace(package.OemManufacturer) &&
                 !string.Equals(package.OemManufacturer, machine.Manufacturer, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(package.OemModel) &&
                 !string.Equals(package.OemModel, machine.Model, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("OEM-пакет не соответствует производителю или модели компьютера.");
        }

        /// <summary>
        /// Three fixed 260-character Unicode buffers; Size must hold the marshalled size before the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Signer
        {
            public int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Catalog;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Version;
        }

        /// <summary>
        /// VerifyMember fills the pointer fields. The strings are marshalled as native wide strings
        /// and freed again by DestroyStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CatalogInfo
        {
            public uint Size;
            public uint Version;
            [MarshalAs(UnmanagedType.LPWStr)] public string Catalog;
            [MarshalAs(UnmanagedType.LPWStr)] public string Tag;
            [MarshalAs(UnmanagedType.LPWStr)] public string File;
            public IntPtr Handle, Hash;
            public uint HashSize;
            public IntPtr Context, Admin;
        }

        /// <summary>
        /// Passed by ref to WinVerifyTrust; only Size, UI, Choice and Data are set, and the rest
        /// stay zero.
        /// </summary>
        private struct TrustData
        {
            public uint Size;
            public IntPtr Policy, Sip;
            public uint UI, Revocation, Choice;
            public IntPtr Data;
            public uint StateAction;
            public IntPtr State, Url;
            public uint Flags, UIContext;
            public IntPtr Signature;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupVerifyInfFileW(string inf, IntPtr platform, ref Signer signer);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem,
            string algorithm, IntPtr policy, uint flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, SafeFileHandle file,
            ref uint size, byte[] hash, uint flags);
        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        public static string VerifyInf(string inf)
        {
            var signer = new Signer { Size = Marshal.SizeOf(typeof(Signer)) };
            // A false return means Windows did not accept the INF's signature; Win32Exception
            // picks up the last error set by this call.
            if (!SetupVerifyInfFileW(inf, IntPtr.Zero, ref signer))
                throw new IOException("Подпись INF не подтверждена Windows: " + new System.ComponentModel.Win32Exception().Message);
            string catalog = signer.Catalog;
            // A relative catalog name is resolved against the INF's own folder.
            if (!Path.IsPathRooted(catalog)) catalog = Path.Combine(Path.GetDirectoryName(inf), catalog);
            if (!File.Exists(catalog)) throw new IOException("Нет каталога цифровой подписи.");
            VerifyMember(inf, catalog);
            // Every file under the INF's folder, subfolders included, must belong to the same
            // catalog, with .cat files skipped. One extra unsigned file fails the whole package.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(inf), "*", SearchOption.AllDirectories))
            {
                if (!Path.GetExtension(file).Equals(".cat", StringComparison.OrdinalIgnoreCase))
                    VerifyMember(file, catalog);
            }
            // Returns the signer name for display, or a generic confirmation text when none was
            // reported.
            return string.IsNullOrWhiteSpace(signer.Name) ? "Подпись подтверждена Windows" : signer.Name;
        }

        private static void VerifyMember(string file, string catalog)
        {
            IntPtr admin;
            // A SHA256 context makes the hash match SHA-256 catalog entries; the finally block
            // below releases it on every path.
            if (!CryptCATAdminAcquireContext2(out admin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0))
                throw new System.ComponentModel.Win32Exception();
            try
            {
                using (var stream = File.OpenRead(file))
                {
                    uint size = 0;
                    // The first call passes a null buffer only to learn the hash size, so its
                    // false return is expected. Sizes outside 1–128 bytes are rejected before
                    // allocating.
                    CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle, ref size, null, 0);
                    if (size == 0 || size > 128) throw new IOException("Не удалось вычислить хеш члена каталога.");
                    // The stream is rewound after each hashing pass so that the next reader starts
                    // at offset 0.
                    stream.Position = 0;
                    var hash = new byte[size];
                    if (!CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle, ref size, hash, 0))
                        throw new System.ComponentModel.Win32Exception();
                    stream.Position = 0;
                    // Tag is the hash as uppercase hex without dashes, e.g. bytes 0A 1B give
                    // "0A1B", and the member is looked up in the catalog by this tag. The raw
                    // handle stays valid because the stream is still open.
                    var info = new CatalogInfo
                    {
                        Size = (uint)Marshal.SizeOf(typeof(CatalogInfo)),
                        Catalog = catalog,
                        Tag = BitConverter.ToString(hash).Replace("-", ""),
                        File = file,
                        Handle = stream.SafeFileHandle.DangerousGetHandle(),
                        Admin = admin
                    };
                    // CatalogInfo is copied into unmanaged memory because TrustData points to it.
                    // DestroyStructure frees the marshalled strings and FreeHGlobal frees the
                    // block, even when verification throws.
                    IntPtr catalogData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CatalogInfo)));
                    try
                    {
                        Marshal.StructureToPtr(info, catalogData, false);
                        // The UI and Choice values ask for no user interface and for catalog-based
                        // data, which matches the CatalogInfo pointer in Data.
                        var data = new TrustData
                        {
                            Size = (uint)Marshal.SizeOf(typeof(TrustData)),
                            UI = 2, Choice = 2, Data = catalogData
                        };
                        Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
                        // Any non-zero result counts as failure and is reported as eight hex
                        // digits, e.g. 0x800B0100.
                        int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                        if (result != 0)
                            throw new IOException("Не подтверждены подпись/целостность " + Path.GetFileName(file) +
                                " (0x" + result.ToString("X8") + ").");
                    }
                    finally
                    {
                        Marshal.DestroyStructure(catalogData, typeof(CatalogInfo));
                        Marshal.FreeHGlobal(catalogData);
                    }
                }
            }
            finally { CryptCATAdminReleaseContext(admin, 0); }
        }

        public static void BeforeInstall(string inf, DeviceItem device)
        {
            // A null device is refused, so every install targets a known device.
            if (device == null) throw new IOException("Установка разрешена только для проверенного устройства.");
            InfPackage package = InfParser.Read(inf);
            // A null parse result gets the same firmware refusal. Firmware is judged from the
            // package class plus the device's name and primary ID.
            if (package == null || IsFirmware(package.Class, device.Name, device.PrimaryId))
                throw new IOException("Автоматическая установка BIOS/UEFI/firmware запрещена.");
            // Verification throws on failure; on success its signer text is stored on the device.
            device.SignatureStatus = VerifyInf(inf);
            // The comparison below treats a lower rank as better.
            uint candidateRank = NativeDevices.Rank(device.InstanceId, inf);
            // The replacement test applies only to a device with no problem code, no basic display
            // driver and a known current INF; otherwise the install goes ahead without ranking.
            if (device.Problem == 0 && !Hardware.IsBasicDisplayDriver(device) && !string.IsNullOrWhiteSpace(device.CurrentInf))
            {
                // The current INF is looked up by file name in the Windows INF folder.
                string currentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", Path.GetFileName(device.CurrentInf));
                uint currentRank = NativeDevices.Rank(device.InstanceId, currentPath);
                DateTime? currentDate;
                Version currentVersion = InfParser.ParseVersion(InfParser.PeekDriverVer(currentPath, out currentDate));
                // Example: equal ranks, equal dates, candidate 1.2 against current 1.1 counts as
                // newer. Nullable.Compare puts null before any date, so a dated candidate beats an
                // undated current driver. An equal rank, date and version, or a missing version,
                // is not newer.
                bool newer = candidateRank < currentRank ||
                    (candidateRank == currentRank && (Nullable.Compare(package.Date, currentDate) > 0 ||
                     (Nullable.Compare(package.Date, currentDate) == 0 && package.Version != null && currentVersion != null && package.Version > currentVersion)));
                if (!newer) throw new IOException("Windows rank/дата/версия не подтверждают улучшение текущего драйвера.");
            }
        }
    }
}
