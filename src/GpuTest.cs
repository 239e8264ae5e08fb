/*
 * Runs a fixed shift-and-xor compute shader on a DirectX 11 device for a chosen time, then reads
 * the result buffer back and compares every element with a CPU recomputation. COM methods are
 * called directly through vtable slots by Method, with no wrapper library. ReadAdapters lists
 * adapters as plain Adapter objects, and OpenAdapter finds the chosen one again by LUID, vendor
 * and device. Session owns every native pointer from device creation to Dispose: it dispatches in
 * adaptive batches, waits on a query after each batch, reports progress, and finally verifies the
 * buffer and checks driver status. Every failure surfaces as an IOException carrying a user-facing
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace DriverBox
{
    static class GpuTest
    {
        /// <summary>
        /// Elements must stay a multiple of 64, because Run dispatches Elements/64 groups of 64
        /// threads (16384/64 = 256 groups). Iterations must equal the loop count in ShaderSource,
        /// or Verify rejects every element.
        /// </summary>
        internal const int Elements = 16384, Iterations = 256;
        /// <summary>
        /// Each thread seeds its value from its dispatch index, so every dispatch writes identical
        /// values. The final buffer is therefore deterministic however many batches ran.
        /// </summary>
        const string ShaderSource = @"RWStructuredBuffer<uint> result : register(u0);
[numthreads(64,1,1)]
void main(uint3 id : SV_DispatchThreadID) {
    uint x = id.x + 0x9E3779B9u;
    [loop] for (uint n=0; n<256; ++n) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; }
    result[id.x] = x;
}";

        /// <summary>
        /// These three native imports resolve only from System32, as the attribute requires.
        /// </summary>
        [DllImport("dxgi.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);
        [DllImport("d3d11.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int D3D11CreateDevice(IntPtr adapter, uint type, IntPtr software, uint flags,
            uint[] levels, uint count, uint sdk, out IntPtr device, out uint feature, out IntPtr context);
        [DllImport("d3dcompiler_47.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int D3DCompile(byte[] source, UIntPtr length, string name, IntPtr defines, IntPtr include,
            string entry, string target, uint flags1, uint flags2, out IntPtr code, out IntPtr errors);

        /// <summary>
        /// OpenAdapter matches adapters on Luid, Vendor and Device. Name is what lists display
        /// through ToString.
        /// </summary>
        internal sealed class Adapter
        {
            public string Name, Pnp;
            public long Luid;
            public ulong DedicatedBytes, SharedBytes;
            public uint Vendor, Device;
            public override string ToString() { return Name; }
        }
        /// <summary>
        /// Percent stays at most 99 while running and reaches 100 only after verification passes.
        /// </summary>
        internal sealed class Progress { public int Percent; public double Seconds; public long Dispatches; }
        /// <summary>
        /// Field order and sizes must mirror the native descriptor exactly, because ReadDesc fills
        /// this struct in place. Description is a fixed 128-character UTF-16 field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct AdapterDesc
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
            public uint Vendor, Device, Subsystem, Revision;
            public UIntPtr DedicatedVideo, DedicatedSystem, SharedSystem;
            public uint LuidLow; public int LuidHigh; public uint Flags;
            /// <summary>
            /// LuidLow is unsigned, so it is not sign-extended. For example, LuidHigh 1 with
            /// LuidLow 0x10 gives 0x100000010.
            /// </summary>
            public long Luid { get { return ((long)LuidHigh << 32) | LuidLow; } }
        }
        /// <summary>
        /// Each delegate must match its native method's parameter order and types exactly, with
        /// self as the COM pointer, because Method binds it to a raw vtable entry.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ReadDesc(IntPtr self, out AdapterDesc desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumAdapter(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr BlobPointer(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate UIntPtr BlobSize(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateShader(IntPtr self, IntPtr bytes, UIntPtr length, IntPtr classes, out IntPtr shader);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateBuffer(IntPtr self, ref BufferDesc desc, IntPtr initial, out IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateView(IntPtr self, IntPtr buffer, ref ViewDesc desc, out IntPtr view);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int MapResource(IntPtr self, IntPtr resource, uint sub, uint type, uint flags, out Mapped mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UnmapResource(IntPtr self, IntPtr resource, uint sub);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void CopyResource(IntPtr self, IntPtr destination, IntPtr source);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateQuery(IntPtr self, ref QueryDesc desc, out IntPtr query);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetShader(IntPtr self, IntPtr shader, IntPtr classes, uint count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetViews(IntPtr self, uint start, uint count, IntPtr[] views, IntPtr counters);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void Dispatch(IntPtr self, uint x, uint y, uint z);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void EndQuery(IntPtr self, IntPtr query);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetData(IntPtr self, IntPtr query, IntPtr data, uint size, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int StatusCall(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void VoidCall(IntPtr self);
        [StructLayout(LayoutKind.Sequential)]
        internal struct Mapped { public IntPtr Data; public uint RowPitch, DepthPitch; }
        internal struct BufferDesc { public uint Bytes, Usage, Bind, Cpu, Misc, Stride; }
        internal struct ViewDesc { public uint Format, Dimension, First, Count, Flags; }
        internal struct QueryDesc { public uint Kind, Flags; }

        /// <summary>
        /// Reads the object's first pointer-sized word as its vtable, then the entry at slot *
        /// IntPtr.Size; on 64-bit, slot 12 is read at offset 96. A wrong slot number calls an
        /// unrelated native method without any error.
        /// </summary>
        static T Method<T>(IntPtr obj, int slot) where T : Delegate
        {
            IntPtr table = Marshal.ReadIntPtr(obj), method = Marshal.ReadIntPtr(table, slot * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer<T>(method);
        }
        /// <summary>
        /// Zeroing the field after release makes repeated calls harmless, which Dispose relies on
        /// after a partly failed constructor.
        /// </summary>
        static void Release(ref IntPtr obj)
        {
            if (obj != IntPtr.Zero) { Marshal.Release(obj); obj = IntPtr.Zero; }
        }
        /// <summary>
        /// Only HRESULTs with the sign bit set are failures, so positive codes such as S_FALSE pass
        /// through to the caller. The message shows the code as eight hex digits.
        /// </summary>
        static void Check(int hr, string operation)
        {
            if (hr < 0) throw new IOException(operation + ": DirectX 0x" + ((uint)hr).ToString("X8") + ". Проверьте драйвер видеокарты; тест прекращён.");
        }
        /// <summary>
        /// The caller owns the returned factory and must Release it.
        /// </summary>
        static IntPtr Factory()
        {
            Guid iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387"); IntPtr factory;
            Check(CreateDXGIFactory1(ref iid, out factory), "Список видеокарт");
            return factory;
        }
        /// <summary>
        /// Reads the descriptor through vtable slot 10. Adapters with either of the two lowest
        /// Flags bits set return null, so they are left out of both listing and matching.
        /// </summary>
        static Adapter Describe(IntPtr adapter)
        {
            AdapterDesc d; Check(Method<ReadDesc>(adapter, 10)(adapter, out d), "Сведения видеокарты");
            if ((d.Flags & 3) != 0) return null;
            return new Adapter {
                Name = d.Description.Trim(), Luid = d.Luid, Vendor = d.Vendor, Device = d.Device,
                DedicatedBytes = (ulong)d.DedicatedVideo, SharedBytes = (ulong)d.SharedSystem,
                Pnp = GpuIdentity.PnpFromLuid(d.Luid)
            };
        }
        /// <summary>
        /// Probes indices up to 64 and stops at DXGI_ERROR_NOT_FOUND. Each native adapter is
        /// released right after it is described, so only managed Adapter objects leave this method.
        /// Any other failure throws, and the partial list is discarded.
        /// </summary>
        public static List<Adapter> ReadAdapters()
        {
            List<Adapter> result = new List<Adapter>(); IntPtr factory = IntPtr.Zero;
            try {
                factory = Factory();
                EnumAdapter enumerate = Method<EnumAdapter>(factory, 12);
                for (uint index = 0; index < 64; index++)
                {
                    IntPtr adapter = IntPtr.Zero;
                    try
                    {
                        int hr = enumerate(factory, index, out adapter);
                        if (hr == DXGI_ERROR_NOT_FOUND) break;
                        Check(hr, "Список видеокарт");
                        Adapter item = Describe(adapter);
                        if (item != null) result.Add(item);
                    }
                    finally { Release(ref adapter); }
                }
                return result;
            } finally { Release(ref factory); }
        }
        /// <summary>
        /// Repeats the enumeration because ReadAdapters already released its pointers. On a match,
        /// the local is zeroed before finally runs, so ownership passes to the caller instead of
        /// being released. If no adapter matches, for example because the LUID changed, this
        /// throws.
        /// </summary>
        static IntPtr OpenAdapter(Adapter selected)
        {
            IntPtr factory = IntPtr.Zero;
            try
            {
                factory = Factory(); EnumAdapter enumerate = Method<EnumAdapter>(factory, 12);
                for (uint index = 0; index < 64; index++)
                {
                    IntPtr adapter = IntPtr.Zero;
                    try
                    {
                        int hr = enumerate(factory, index, out adapter);
                        if (hr == DXGI_ERROR_NOT_FOUND) break;
                        Check(hr, "Выбор видеокарты");
                        Adapter candidate = Describe(adapter);
                        if (candidate != null && candidate.Luid == selected.Luid
                            && candidate.Vendor == selected.Vendor && candidate.Device == selected.Device)
                        { IntPtr result = adapter; adapter = IntPtr.Zero; return result; }
                    }
                    finally { Release(ref adapter); }
                }
                throw new IOException("Выбранная видеокарта больше недоступна. Обновите список.");
            }
            finally { Release(ref factory); }
        }
        /// <summary>
        /// TimeoutMs is the maximum time a single batch may take to complete.
        /// </summary>
        const int TimeoutMs = 5000;
        const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
        const int S_FALSE = 1;
        const int D3D_DRIVER_TYPE_HARDWARE = 0, D3D_DRIVER_TYPE_WARP = 5;
        const uint D3D_FEATURE_LEVEL_11_0 = 0xB000;
        const uint D3D11_SDK_VERSION = 7;

        /// <summary>
        /// Rejects a missing adapter or blank name, a duration outside 1–300 seconds inclusive, and
        /// an already-cancelled token, before any device work starts.
        /// </summary>
        internal static void Validate(Adapter adapter, int seconds, CancellationToken token)
        {
            if (adapter == null || string.IsNullOrWhiteSpace(adapter.Name)) throw new ArgumentException("Выберите видеокарту.");
            if (seconds < 1 || seconds > 300) throw new ArgumentOutOfRangeException("seconds", "Длительность: 1–300 секунд.");
            token.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// CPU twin of the shader. C# uint shifts and xors wrap the same way as HLSL uint, so for
        /// any index the result must equal what the GPU wrote.
        /// </summary>
        internal static uint Expected(uint index) {
            uint x = index + 0x9E3779B9u;
            for (int step = 0; step < Iterations; step++) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; }
            return x;
        }
        /// <summary>
        /// Values arrive as int because the readback copies into an int[]. Casting Expected to int
        /// reinterprets the same bits, so results above int.MaxValue still compare correctly. Only
        /// the first mismatching index is reported.
        /// </summary>
        internal static void Verify(int[] values)
        {
            if (values == null || values.Length != Elements) throw new IOException("Неполный результат GPU.");
            for (uint i = 0; i < Elements; i++) if (values[i] != (int)Expected(i))
                    throw new IOException("Ошибка проверки результата GPU, элемент " + i + ". Тест прекращён.");
        }
        /// <summary>
        /// Keeps each batch's duration between 12 and 40 ms. Examples: 8 dispatches taking 10 ms
        /// become 16, 3 taking 5 ms become 6, 16 taking 50 ms become 8, and the batch size never
        /// leaves the range 1–16.
        /// </summary>
        internal static int NextBatch(int current, double milliseconds)
        {
            if (milliseconds < 12) return Math.Min(16, current * 2);
            if (milliseconds > 40) return Math.Max(1, current / 2);
            return current;
        }
        /// <summary>
        /// Polls until poll returns 0. S_FALSE means the work is still running, negative codes
        /// throw through Check, and any other positive code throws. The timeout counts from the
        /// first poll, and waiting on the token's handle for about 1 ms between polls lets
        /// cancellation wake the loop at once.
        /// </summary>
        internal static void WaitForCompletion(Func<int> poll, CancellationToken token, int timeoutMs = TimeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int hr = poll();
                if (hr == 0) return; // S_OK, GPU работа завершена
                Check(hr, "Ожидание GPU");
                if (hr != S_FALSE) throw new IOException("Неожиданный ответ DirectX: " + hr);
                if (watch.ElapsedMilliseconds >= timeoutMs)
                    throw new IOException("GPU не ответил за " + (timeoutMs / 1000.0).ToString() + " с. Тест остановлен; таймауты Windows не изменялись.");
                if (token.WaitHandle.WaitOne(1)) token.ThrowIfCancellationRequested();
            }
        }
        /// <summary>
        /// The Session takes ownership of the adapter pointer passed in. Any failure in the
        /// constructor runs Dispose before rethrowing, so a partly built session leaks nothing.
        /// </summary>
        sealed class Session : IDisposable
        {
            IntPtr adapter, device, context, code, errors, shader, buffer, staging, view, query;
            Dispatch dispatch; EndQuery end; GetData getData; VoidCall flush;
            public Session(IntPtr adapter, bool warp)
            {
                this.adapter = adapter;
                try
                {
                    uint supported;
                    // Only feature level 11.0 is requested, so a device without it fails here. The
                    // WARP path passes a zero adapter.
                    Check(D3D11CreateDevice(adapter, warp ? (uint)D3D_DRIVER_TYPE_WARP : (uint)D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero, 0, new[] { D3D_FEATURE_LEVEL_11_0 }, 1, D3D11_SDK_VERSION, out device, out supported, out context), "Требуется видеокарта DirectX 11 (feature level 11.0)");
                    byte[] bytes = Encoding.ASCII.GetBytes(ShaderSource);
                    // The errors blob may be returned even on success. Dispose releases it either
                    // way.
                    int hr = D3DCompile(bytes, (UIntPtr)bytes.Length, "DriverBox-GPU", IntPtr.Zero, IntPtr.Zero, "main", "cs_5_0", (1u << 15) | (1u << 11), 0, out code, out errors);
                    if (hr < 0)
                    {
                        // The compiler log text comes from the blob's pointer at slot 3 and its
                        // size at slot 4. The checked cast throws rather than truncating an
                        // oversized length.
                        string log = errors == IntPtr.Zero ? "0x" + ((uint)hr).ToString("X8") : Marshal.PtrToStringAnsi(Method<BlobPointer>(errors, 3)(errors), checked((int)Method<BlobSize>(errors, 4)(errors).ToUInt64()));
                        throw new IOException("Не удалось собрать вычислительный шейдер DirectX: " + log);
                    }
                    Check(Method<CreateShader>(device, 18)(device, Method<BlobPointer>(code, 3)(code), Method<BlobSize>(code, 4)(code), IntPtr.Zero, out shader), "Создание шейдера");
                    // The result buffer holds Elements four-byte values with stride 4, matching
                    // the shader's uint buffer. The view created next exposes all Elements entries
                    // to the shader.
                    BufferDesc d = new BufferDesc { Bytes = Elements * 4, Bind = 128, Misc = 64, Stride = 4 };
                    Check(Method<CreateBuffer>(device, 3)(device, ref d, IntPtr.Zero, out buffer), "Буфер GPU");
                    ViewDesc v = new ViewDesc { Dimension = 1, Count = Elements };
                    Check(Method<CreateView>(device, 8)(device, buffer, ref v, out view), "Результат GPU");
                    // The second buffer has the same size but is the one Run maps for reading,
                    // after CopyResource fills it. The GPU buffer itself is never mapped.
                    d = new BufferDesc { Bytes = Elements * 4, Usage = 3, Cpu = 0x20000 };
                    Check(Method<CreateBuffer>(device, 3)(device, ref d, IntPtr.Zero, out staging), "Буфер проверки GPU");
                    // Wait uses this query to tell when previously submitted work has finished.
                    QueryDesc q = new QueryDesc { Kind = 0 };
                    Check(Method<CreateQuery>(device, 24)(device, ref q, out query), "Синхронизация GPU");
                    // The shader and view are bound once here. The dispatch loop in Run relies on
                    // them staying bound until Run unbinds the view before copying.
                    Method<SetShader>(context, 69)(context, shader, IntPtr.Zero, 0);
                    Method<SetViews>(context, 68)(context, 0, 1, new[] { view }, IntPtr.Zero);
                    // The methods called in the hot loop are resolved once, so each dispatch does
                    // not read the vtable again.
                    dispatch = Method<Dispatch>(context, 41); end = Method<EndQuery>(context, 28); getData = Method<GetData>(context, 29); flush = Method<VoidCall>(context, 111);
                }
                catch { Dispose(); throw; }
            }
            /// <summary>
            /// Ends the query and then flushes, so the queued dispatches and the query are
            /// submitted before GetData is polled.
            /// </summary>
            void Wait(CancellationToken token)
            {
                end(context, query); flush(context);
                WaitForCompletion(() => getData(context, query, IntPtr.Zero, 0, 1), token, TimeoutMs);
            }
            /// <summary>
            /// Repeats until the elapsed time reaches the requested seconds; each pass dispatches a
            /// batch of Elements/64 groups, waits for completion, then resizes the batch.
            /// Afterwards it copies the buffer to the staging buffer, verifies every value and
            /// checks driver status. Only after all of that does it report 100% and return the
            /// summary text.
            /// </summary>
            public string Run(string name, int seconds, CancellationToken token, Action<Progress> progress)
            {
                Stopwatch watch = Stopwatch.StartNew(); long dispatches = 0; int batch = 1;
                // Starting at -1000 makes the first completed batch report progress immediately.
                // After that, reports come at most every 200 ms.
                long lastProgress = -1000;
                while (watch.Elapsed.TotalSeconds < seconds)
                {
                    token.ThrowIfCancellationRequested();
                    Stopwatch period = Stopwatch.StartNew();
                    // Cancellation is also checked between single dispatches, so a batch of 16 can
                    // stop partway through submitting.
                    for (int i = 0; i < batch; i++) { token.ThrowIfCancellationRequested(); dispatch(context, Elements / 64, 1, 1); }
                    Wait(token); dispatches += batch;
                    batch = NextBatch(batch, period.Elapsed.TotalMilliseconds);
                    if (watch.ElapsedMilliseconds - lastProgress >= 200)
                    {
                        lastProgress = watch.ElapsedMilliseconds;
                        // For example, 15 s into a 60 s run gives 25%. The value is capped at 99
                        // until verification succeeds.
                        if (progress != null) progress(new Progress { Percent = Math.Min(99, (int)(watch.Elapsed.TotalSeconds * 100d / seconds)), Seconds = watch.Elapsed.TotalSeconds, Dispatches = dispatches });
                    }
                }
                token.ThrowIfCancellationRequested();
                // The view is unbound from the shader before its buffer is copied.
                Method<SetViews>(context, 68)(context, 0, 1, new[] { IntPtr.Zero }, IntPtr.Zero);
                Method<CopyResource>(context, 47)(context, staging, buffer); Wait(token);
                // Unmap sits in finally, so the staging buffer is released even when Verify throws
                // on a mismatch.
                Mapped mapped; Check(Method<MapResource>(context, 14)(context, staging, 0, 1, 0x100000, out mapped), "Чтение результата GPU");
                try { int[] values = new int[Elements]; Marshal.Copy(mapped.Data, values, 0, values.Length); Verify(values); }
                finally { Method<UnmapResource>(context, 15)(context, staging, 0); }
                // A failing status from the device fails the run even when every value matched.
                Check(Method<StatusCall>(device, 39)(device), "Состояние драйвера GPU");
                if (progress != null) progress(new Progress { Percent = 100, Seconds = watch.Elapsed.TotalSeconds, Dispatches = dispatches });
                return "Видеокарта: " + name + "\r\nВычислительный тест DirectX 11: " + watch.Elapsed.TotalSeconds.ToString("F1") + " с; завершено заданий: " + dispatches + ".\r\nПроверено " + Elements + " результатов: расхождений и сброса драйвера не обнаружено.\r\nЭто вычислительная нагрузка, не тест всей видеопамяти или графических артефактов. Температура и процент загрузки не измерялись.";
            }
            /// <summary>
            /// Calls context slots 110 and 111 (111 is the same flush used by Wait), then releases
            /// pointers in reverse order of creation. Zeroed fields make a second Dispose do
            /// nothing.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (context != IntPtr.Zero) { Method<VoidCall>(context, 110)(context); Method<VoidCall>(context, 111)(context); }
                }
                finally { Release(ref query); Release(ref view); Release(ref staging); Release(ref buffer); Release(ref shader); Release(ref errors); Release(ref code); Release(ref context); Release(ref device); Release(ref adapter); }
            }
        }
        /// <summary>
        /// Validation runs before any adapter is opened. If the Session constructor fails, its
        /// Dispose still releases the opened adapter, because the adapter is stored first.
        /// </summary>
        public static string Run(Adapter selected, int seconds, CancellationToken token, Action<Progress> progress)
        {
            Validate(selected, seconds, token);
            using (Session session = new Session(OpenAdapter(selected), false)) return session.Run(selected.Name, seconds, token, progress);
        }
        /// <summary>
        /// Runs the same session on the WARP driver type with no adapter. The Adapter object here
        /// exists only to pass Validate's name check.
        /// </summary>
        internal static string LabWarp(int seconds, CancellationToken token, Action<Progress> progress)
        {
            Validate(new Adapter { Name = "WARP lab" }, seconds, token);
            using (Session session = new Session(IntPtr.Zero, true)) return session.Run("WARP (лабораторная проверка, CPU)", seconds, token, progress);
        }
    }
}
