/*
 * Finds the Plug and Play instance ID of a display adapter from the LUID that DXGI reports: every
 * display adapter interface is opened with D3DKMT to read its LUID, and the matching interface's
 * device instance ID is read from the configuration manager.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DriverBox
{
    /// <summary>
    /// Returns the device instance ID of the display adapter whose LUID matches the given value, or
    /// null when no adapter matches or any step fails. PnpFromLuid fetches the display adapter
    /// interface list from the configuration manager. It opens each interface path through D3DKMT
    /// just long enough to read its LUID, and for the first match reads the instance ID property of
    /// that same interface path.
    /// </summary>
    internal static class GpuIdentity
    {
        /// <summary>
        /// GUID_DISPLAY_DEVICE_ARRIVAL, the interface class of display adapters.
        /// </summary>
        static readonly Guid DisplayAdapters = new Guid("1CA05180-A699-450A-9A0C-DE4FBE3DDD89");
        [StructLayout(LayoutKind.Sequential)]
        struct OpenAdapter { [MarshalAs(UnmanagedType.LPWStr)] public string DeviceName; public uint Adapter; public uint LuidLow; public int LuidHigh; }
        [StructLayout(LayoutKind.Sequential)]
        struct CloseAdapter { public uint Adapter; }
        [StructLayout(LayoutKind.Sequential)]
        struct PropertyKey { public Guid Category; public uint Id; }
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_Interface_List_Size(out uint length, ref Guid kind, string device, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_Interface_List(ref Guid kind, string device, char[] list, uint length, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_Interface_Property(string path, ref PropertyKey key, out uint type, byte[] value, ref uint size, uint flags);
        [DllImport("gdi32.dll")]
        static extern int D3DKMTOpenAdapterFromDeviceName(ref OpenAdapter adapter);
        [DllImport("gdi32.dll")]
        static extern int D3DKMTCloseAdapter(ref CloseAdapter adapter);

        public static string PnpFromLuid(long luid)
        {
            try
            {
                Guid kind = DisplayAdapters; uint length;
                // The length counts characters including the closing null, so a length below 2
                // holds no interface path.
                if (CM_Get_Device_Interface_List_Size(out length, ref kind, null, 0) != 0 || length < 2) return null;
                char[] list = new char[length];
                if (CM_Get_Device_Interface_List(ref kind, null, list, length, 0) != 0) return null;
                // The list holds null-terminated paths followed by a final null; splitting on '\0'
                // with empty entries removed yields just the paths.
                foreach (string path in new string(list).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    OpenAdapter open = new OpenAdapter { DeviceName = path };
                    if (D3DKMTOpenAdapterFromDeviceName(ref open) != 0) continue;
                    CloseAdapter close = new CloseAdapter { Adapter = open.Adapter };
                    // Each adapter is closed straight after opening, since only its LUID is
                    // needed.
                    D3DKMTCloseAdapter(ref close);
                    // LuidLow is unsigned and widens without sign extension: LuidHigh 1 and
                    // LuidLow 0x10 give 0x100000010.
                    if ((((long)open.LuidHigh << 32) | open.LuidLow) != luid) continue;
                    // DEVPKEY_Device_InstanceId
                    PropertyKey key = new PropertyKey { Category = new Guid("78C34FC8-104A-4ACA-9EA4-524D52996E57"), Id = 256 };
                    // size goes in as the buffer's byte count and comes back as the property's
                    // byte count, which is decoded as UTF-16 with trailing nulls trimmed.
                    byte[] value = new byte[1024]; uint size = (uint)value.Length, type;
                    // A failed property read on the matching adapter returns null instead of
                    // trying the remaining interfaces.
                    if (CM_Get_Device_Interface_Property(path, ref key, out type, value, ref size, 0) != 0) return null;
                    return Encoding.Unicode.GetString(value, 0, (int)size).TrimEnd('\0');
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // A missing library or entry point ends in null, as does an empty list or no match.
            return null;
        }
    }
}
