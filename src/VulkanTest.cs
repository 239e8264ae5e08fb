/*
 * The Vulkan twin of GpuTest: the same shift-and-xor kernel over the same element count, run on a
 * Vulkan physical device through vulkan-1.dll. ReadAdapters lists every device with a compute
 * queue as plain Adapter objects that GpuWorker carries between processes, and Run finds the
 * chosen device again by Same, dispatches in batches sized by GpuTest.NextBatch, waits on a fence
 * after each batch, then reads the buffer back and checks it with GpuTest.Verify. Native objects
 * live in a Session and are destroyed in reverse order; every failure is an IOException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DriverBox
{
    internal static class VulkanTest
    {
        /// <summary>
        /// Uuid is the device UUID from VkPhysicalDeviceIDProperties, as hex; with Vendor and
        /// Device it finds the adapter again in another process.
        /// </summary>
        internal sealed class Adapter
        {
            public string Name, Version, Uuid;
            public uint Vendor, Device;
            public override string ToString() { return Name; }
        }
        /// <summary>
        /// SPIR-V of this GLSL compute shader (glslangValidator -V, debug info stripped):
        /// <code>
        /// #version 450
        /// layout(local_size_x = 64) in;
        /// layout(std430, binding = 0) buffer Result { uint result[]; };
        /// void main() {
        ///     uint x = gl_GlobalInvocationID.x + 0x9E3779B9u;
        ///     for (uint n = 0u; n &lt; 256u; ++n) { x ^= x &lt;&lt; 13; x ^= x &gt;&gt; 17; x ^= x &lt;&lt; 5; }
        ///     result[gl_GlobalInvocationID.x] = x;
        /// }
        /// </code>
        /// </summary>
        static readonly uint[] Shader = {
            0x07230203, 0x00010000, 0x0008000b, 0x0000003c, 0x00000000, 0x00020011, 0x00000001, 0x0006000b,
            0x00000001, 0x4c534c47, 0x6474732e, 0x3035342e, 0x00000000, 0x0003000e, 0x00000000, 0x00000001,
            0x0006000f, 0x00000005, 0x00000004, 0x6e69616d, 0x00000000, 0x0000000b, 0x00060010, 0x00000004,
            0x00000011, 0x00000040, 0x00000001, 0x00000001, 0x00040047, 0x0000000b, 0x0000000b, 0x0000001c,
            0x00040047, 0x0000002f, 0x00000006, 0x00000004, 0x00050048, 0x00000030, 0x00000000, 0x00000023,
            0x00000000, 0x00030047, 0x00000030, 0x00000003, 0x00040047, 0x00000032, 0x00000022, 0x00000000,
            0x00040047, 0x00000032, 0x00000021, 0x00000000, 0x00040047, 0x0000003b, 0x0000000b, 0x00000019,
            0x00020013, 0x00000002, 0x00030021, 0x00000003, 0x00000002, 0x00040015, 0x00000006, 0x00000020,
            0x00000000, 0x00040020, 0x00000007, 0x00000007, 0x00000006, 0x00040017, 0x00000009, 0x00000006,
            0x00000003, 0x00040020, 0x0000000a, 0x00000001, 0x00000009, 0x0004003b, 0x0000000a, 0x0000000b,
            0x00000001, 0x0004002b, 0x00000006, 0x0000000c, 0x00000000, 0x00040020, 0x0000000d, 0x00000001,
            0x00000006, 0x0004002b, 0x00000006, 0x00000010, 0x9e3779b9, 0x0004002b, 0x00000006, 0x00000019,
            0x00000100, 0x00020014, 0x0000001a, 0x00040015, 0x0000001d, 0x00000020, 0x00000001, 0x0004002b,
            0x0000001d, 0x0000001e, 0x0000000d, 0x0004002b, 0x0000001d, 0x00000023, 0x00000011, 0x0004002b,
            0x0000001d, 0x00000028, 0x00000005, 0x0004002b, 0x0000001d, 0x0000002d, 0x00000001, 0x0003001d,
            0x0000002f, 0x00000006, 0x0003001e, 0x00000030, 0x0000002f, 0x00040020, 0x00000031, 0x00000002,
            0x00000030, 0x0004003b, 0x00000031, 0x00000032, 0x00000002, 0x0004002b, 0x0000001d, 0x00000033,
            0x00000000, 0x00040020, 0x00000037, 0x00000002, 0x00000006, 0x0004002b, 0x00000006, 0x00000039,
            0x00000040, 0x0004002b, 0x00000006, 0x0000003a, 0x00000001, 0x0006002c, 0x00000009, 0x0000003b,
            0x00000039, 0x0000003a, 0x0000003a, 0x00050036, 0x00000002, 0x00000004, 0x00000000, 0x00000003,
            0x000200f8, 0x00000005, 0x0004003b, 0x00000007, 0x00000008, 0x00000007, 0x0004003b, 0x00000007,
            0x00000012, 0x00000007, 0x00050041, 0x0000000d, 0x0000000e, 0x0000000b, 0x0000000c, 0x0004003d,
            0x00000006, 0x0000000f, 0x0000000e, 0x00050080, 0x00000006, 0x00000011, 0x0000000f, 0x00000010,
            0x0003003e, 0x00000008, 0x00000011, 0x0003003e, 0x00000012, 0x0000000c, 0x000200f9, 0x00000013,
            0x000200f8, 0x00000013, 0x000400f6, 0x00000015, 0x00000016, 0x00000000, 0x000200f9, 0x00000017,
            0x000200f8, 0x00000017, 0x0004003d, 0x00000006, 0x00000018, 0x00000012, 0x000500b0, 0x0000001a,
            0x0000001b, 0x00000018, 0x00000019, 0x000400fa, 0x0000001b, 0x00000014, 0x00000015, 0x000200f8,
            0x00000014, 0x0004003d, 0x00000006, 0x0000001c, 0x00000008, 0x000500c4, 0x00000006, 0x0000001f,
            0x0000001c, 0x0000001e, 0x0004003d, 0x00000006, 0x00000020, 0x00000008, 0x000500c6, 0x00000006,
            0x00000021, 0x00000020, 0x0000001f, 0x0003003e, 0x00000008, 0x00000021, 0x0004003d, 0x00000006,
            0x00000022, 0x00000008, 0x000500c2, 0x00000006, 0x00000024, 0x00000022, 0x00000023, 0x0004003d,
            0x00000006, 0x00000025, 0x00000008, 0x000500c6, 0x00000006, 0x00000026, 0x00000025, 0x00000024,
            0x0003003e, 0x00000008, 0x00000026, 0x0004003d, 0x00000006, 0x00000027, 0x00000008, 0x000500c4,
            0x00000006, 0x00000029, 0x00000027, 0x00000028, 0x0004003d, 0x00000006, 0x0000002a, 0x00000008,
            0x000500c6, 0x00000006, 0x0000002b, 0x0000002a, 0x00000029, 0x0003003e, 0x00000008, 0x0000002b,
            0x000200f9, 0x00000016, 0x000200f8, 0x00000016, 0x0004003d, 0x00000006, 0x0000002c, 0x00000012,
            0x00050080, 0x00000006, 0x0000002e, 0x0000002c, 0x0000002d, 0x0003003e, 0x00000012, 0x0000002e,
            0x000200f9, 0x00000013, 0x000200f8, 0x00000015, 0x00050041, 0x0000000d, 0x00000034, 0x0000000b,
            0x0000000c, 0x0004003d, 0x00000006, 0x00000035, 0x00000034, 0x0004003d, 0x00000006, 0x00000036,
            0x00000008, 0x00060041, 0x00000037, 0x00000038, 0x00000032, 0x00000033, 0x00000035, 0x0003003e,
            0x00000038, 0x00000036, 0x000100fd, 0x00010038,
        };
        const string Lib = "vulkan-1.dll";
        const int Success = 0, Timeout = 2, DeviceLost = -4, TimeoutMs = 5000;
        const uint ApiVersion11 = (1 << 22) | (1 << 12), ComputeQueue = 2, StorageBuffer = 7, ComputeStage = 0x20, ComputeBindPoint = 1;
        [StructLayout(LayoutKind.Sequential)] struct AppInfo { public uint Type; public IntPtr Next, Name; public uint Version; public IntPtr Engine; public uint EngineVersion, Api; }
        [StructLayout(LayoutKind.Sequential)] struct InstanceInfo { public uint Type; public IntPtr Next; public uint Flags; public IntPtr App; public uint LayerCount; public IntPtr Layers; public uint ExtensionCount; public IntPtr Extensions; }
        [StructLayout(LayoutKind.Sequential)] struct QueueFamily { public uint Flags, Count, TimestampBits, Width, Height, Depth; }
        [StructLayout(LayoutKind.Sequential)] struct QueueInfo { public uint Type; public IntPtr Next; public uint Flags, Family, Count; public IntPtr Priorities; }
        [StructLayout(LayoutKind.Sequential)] struct DeviceInfo { public uint Type; public IntPtr Next; public uint Flags, QueueCount; public IntPtr Queues; public uint LayerCount; public IntPtr Layers; public uint ExtensionCount; public IntPtr Extensions, Features; }
        [StructLayout(LayoutKind.Sequential)] struct BufferInfo { public uint Type; public IntPtr Next; public uint Flags; public ulong Size; public uint Usage, Sharing, FamilyCount; public IntPtr Families; }
        [StructLayout(LayoutKind.Sequential)] struct Requirements { public ulong Size, Alignment; public uint TypeBits; }
        [StructLayout(LayoutKind.Sequential)] struct AllocateInfo { public uint Type; public IntPtr Next; public ulong Size; public uint TypeIndex; }
        [StructLayout(LayoutKind.Sequential)] struct ShaderInfo { public uint Type; public IntPtr Next; public uint Flags; public UIntPtr Size; public IntPtr Code; }
        [StructLayout(LayoutKind.Sequential)] struct Binding { public uint Number, Kind, Count, Stages; public IntPtr Samplers; }
        [StructLayout(LayoutKind.Sequential)] struct SetLayoutInfo { public uint Type; public IntPtr Next; public uint Flags, Count; public IntPtr Bindings; }
        [StructLayout(LayoutKind.Sequential)] struct PipelineLayoutInfo { public uint Type; public IntPtr Next; public uint Flags, SetCount; public IntPtr Sets; public uint RangeCount; public IntPtr Ranges; }
        [StructLayout(LayoutKind.Sequential)] struct StageInfo { public uint Type; public IntPtr Next; public uint Flags, Stage; public ulong Module; public IntPtr Name, Specialization; }
        [StructLayout(LayoutKind.Sequential)] struct PipelineInfo { public uint Type; public IntPtr Next; public uint Flags; public StageInfo Stage; public ulong Layout, Base; public int BaseIndex; }
        [StructLayout(LayoutKind.Sequential)] struct PoolSize { public uint Kind, Count; }
        [StructLayout(LayoutKind.Sequential)] struct PoolInfo { public uint Type; public IntPtr Next; public uint Flags, MaxSets, SizeCount; public IntPtr Sizes; }
        [StructLayout(LayoutKind.Sequential)] struct SetInfo { public uint Type; public IntPtr Next; public ulong Pool; public uint Count; public IntPtr Layouts; }
        [StructLayout(LayoutKind.Sequential)] struct BufferRange { public ulong Buffer, Offset, Range; }
        [StructLayout(LayoutKind.Sequential)] struct WriteSet { public uint Type; public IntPtr Next; public ulong Set; public uint Binding, Element, Count, Kind; public IntPtr Images, Buffers, Views; }
        [StructLayout(LayoutKind.Sequential)] struct CommandPoolInfo { public uint Type; public IntPtr Next; public uint Flags, Family; }
        [StructLayout(LayoutKind.Sequential)] struct CommandBufferInfo { public uint Type; public IntPtr Next; public ulong Pool; public uint Level, Count; }
        [StructLayout(LayoutKind.Sequential)] struct BeginInfo { public uint Type; public IntPtr Next; public uint Flags; public IntPtr Inheritance; }
        [StructLayout(LayoutKind.Sequential)] struct Barrier { public uint Type; public IntPtr Next; public uint Source, Destination; }
        [StructLayout(LayoutKind.Sequential)] struct SubmitInfo { public uint Type; public IntPtr Next; public uint WaitCount; public IntPtr Waits, WaitStages; public uint BufferCount; public IntPtr Buffers; public uint SignalCount; public IntPtr Signals; }
        [StructLayout(LayoutKind.Sequential)] struct FenceInfo { public uint Type; public IntPtr Next; public uint Flags; }

        [DllImport(Lib)] static extern int vkCreateInstance(ref InstanceInfo info, IntPtr allocator, out IntPtr instance);
        [DllImport(Lib)] static extern void vkDestroyInstance(IntPtr instance, IntPtr allocator);
        [DllImport(Lib)] static extern int vkEnumeratePhysicalDevices(IntPtr instance, ref uint count, [Out] IntPtr[] devices);
        [DllImport(Lib)] static extern void vkGetPhysicalDeviceProperties2(IntPtr physical, IntPtr properties);
        [DllImport(Lib)] static extern void vkGetPhysicalDeviceQueueFamilyProperties(IntPtr physical, ref uint count, [Out] QueueFamily[] families);
        [DllImport(Lib)] static extern void vkGetPhysicalDeviceMemoryProperties(IntPtr physical, IntPtr properties);
        [DllImport(Lib)] static extern int vkCreateDevice(IntPtr physical, ref DeviceInfo info, IntPtr allocator, out IntPtr device);
        [DllImport(Lib)] static extern void vkDestroyDevice(IntPtr device, IntPtr allocator);
        [DllImport(Lib)] static extern void vkGetDeviceQueue(IntPtr device, uint family, uint index, out IntPtr queue);
        [DllImport(Lib)] static extern int vkDeviceWaitIdle(IntPtr device);
        [DllImport(Lib)] static extern int vkCreateBuffer(IntPtr device, ref BufferInfo info, IntPtr allocator, out ulong buffer);
        [DllImport(Lib)] static extern void vkDestroyBuffer(IntPtr device, ulong buffer, IntPtr allocator);
        [DllImport(Lib)] static extern void vkGetBufferMemoryRequirements(IntPtr device, ulong buffer, out Requirements requirements);
        [DllImport(Lib)] static extern int vkAllocateMemory(IntPtr device, ref AllocateInfo info, IntPtr allocator, out ulong memory);
        [DllImport(Lib)] static extern void vkFreeMemory(IntPtr device, ulong memory, IntPtr allocator);
        [DllImport(Lib)] static extern int vkBindBufferMemory(IntPtr device, ulong buffer, ulong memory, ulong offset);
        [DllImport(Lib)] static extern int vkMapMemory(IntPtr device, ulong memory, ulong offset, ulong size, uint flags, out IntPtr data);
        [DllImport(Lib)] static extern void vkUnmapMemory(IntPtr device, ulong memory);
        [DllImport(Lib)] static extern int vkCreateShaderModule(IntPtr device, ref ShaderInfo info, IntPtr allocator, out ulong module);
        [DllImport(Lib)] static extern void vkDestroyShaderModule(IntPtr device, ulong module, IntPtr allocator);
        [DllImport(Lib)] static extern int vkCreateDescriptorSetLayout(IntPtr device, ref SetLayoutInfo info, IntPtr allocator, out ulong layout);
        [DllImport(Lib)] static extern void vkDestroyDescriptorSetLayout(IntPtr device, ulong layout, IntPtr allocator);
        [DllImport(Lib)] static extern int vkCreatePipelineLayout(IntPtr device, ref PipelineLayoutInfo info, IntPtr allocator, out ulong layout);
        [DllImport(Lib)] static extern void vkDestroyPipelineLayout(IntPtr device, ulong layout, IntPtr allocator);
        [DllImport(Lib)] static extern int vkCreateComputePipelines(IntPtr device, ulong cache, uint count, ref PipelineInfo info, IntPtr allocator, out ulong pipeline);
        [DllImport(Lib)] static extern void vkDestroyPipeline(IntPtr device, ulong pipeline, IntPtr allocator);
        [DllImport(Lib)] static extern int vkCreateDescriptorPool(IntPtr device, ref PoolInfo info, IntPtr allocator, out ulong pool);
        [DllImport(Lib)] static extern void vkDestroyDescriptorPool(IntPtr device, ulong pool, IntPtr allocator);
        [DllImport(Lib)] static extern int vkAllocateDescriptorSets(IntPtr device, ref SetInfo info, out ulong set);
        [DllImport(Lib)] static extern void vkUpdateDescriptorSets(IntPtr device, uint writeCount, ref WriteSet write, uint copyCount, IntPtr copies);
        [DllImport(Lib)] static extern int vkCreateCommandPool(IntPtr device, ref CommandPoolInfo info, IntPtr allocator, out ulong pool);
        [DllImport(Lib)] static extern void vkDestroyCommandPool(IntPtr device, ulong pool, IntPtr allocator);
        [DllImport(Lib)] static extern int vkAllocateCommandBuffers(IntPtr device, ref CommandBufferInfo info, out IntPtr commands);
        [DllImport(Lib)] static extern int vkBeginCommandBuffer(IntPtr commands, ref BeginInfo info);
        [DllImport(Lib)] static extern int vkEndCommandBuffer(IntPtr commands);
        [DllImport(Lib)] static extern int vkResetCommandBuffer(IntPtr commands, uint flags);
        [DllImport(Lib)] static extern void vkCmdBindPipeline(IntPtr commands, uint bindPoint, ulong pipeline);
        [DllImport(Lib)] static extern void vkCmdBindDescriptorSets(IntPtr commands, uint bindPoint, ulong layout, uint first, uint count, ref ulong sets, uint offsetCount, IntPtr offsets);
        [DllImport(Lib)] static extern void vkCmdDispatch(IntPtr commands, uint x, uint y, uint z);
        [DllImport(Lib)] static extern void vkCmdPipelineBarrier(IntPtr commands, uint sourceStages, uint destinationStages, uint dependency, uint memoryCount, ref Barrier barrier, uint bufferCount, IntPtr buffers, uint imageCount, IntPtr images);
        [DllImport(Lib)] static extern int vkQueueSubmit(IntPtr queue, uint count, ref SubmitInfo info, ulong fence);
        [DllImport(Lib)] static extern int vkCreateFence(IntPtr device, ref FenceInfo info, IntPtr allocator, out ulong fence);
        [DllImport(Lib)] static extern void vkDestroyFence(IntPtr device, ulong fence, IntPtr allocator);
        [DllImport(Lib)] static extern int vkWaitForFences(IntPtr device, uint count, ref ulong fences, uint all, ulong timeout);
        [DllImport(Lib)] static extern int vkResetFences(IntPtr device, uint count, ref ulong fences);

        /// <summary>
        /// Negative VkResult values are failures; -4 is a lost device, that is a driver reset.
        /// </summary>
        static void Check(int result, string operation)
        {
            if (result < 0) throw new IOException(operation + ": Vulkan " + result + (result == DeviceLost ? " (сброс драйвера)" : "") + ". Проверьте драйвер видеокарты; тест прекращён.");
        }
        internal static void Validate(Adapter adapter, int seconds, CancellationToken token)
        {
            if (adapter == null || string.IsNullOrWhiteSpace(adapter.Name)) throw new ArgumentException("Выберите видеокарту.");
            if (seconds < 1 || seconds > 300) throw new ArgumentOutOfRangeException("seconds", "Длительность: 1–300 секунд.");
            token.ThrowIfCancellationRequested();
        }
        public static bool Same(Adapter a, Adapter b)
        {
            return a != null && b != null && a.Vendor == b.Vendor && a.Device == b.Device && a.Uuid == b.Uuid;
        }
        public static List<Adapter> ReadAdapters()
        {
            List<Adapter> result = new List<Adapter>();
            using (Session session = new Session())
                foreach (IntPtr physical in session.Devices())
                    if (Session.ComputeFamily(physical) >= 0) result.Add(Describe(physical));
            return result;
        }
        public static string Run(Adapter selected, int seconds, CancellationToken token, Action<GpuTest.Progress> progress)
        {
            Validate(selected, seconds, token);
            using (Session session = new Session())
            {
                foreach (IntPtr physical in session.Devices())
                    if (Session.ComputeFamily(physical) >= 0 && Same(Describe(physical), selected))
                    {
                        session.Open(physical);
                        return session.Run(selected.Name, seconds, token, progress);
                    }
                throw new IOException("Выбранная видеокарта больше недоступна. Обновите список.");
            }
        }
        /// <summary>
        /// VkPhysicalDeviceProperties2 chained to VkPhysicalDeviceIDProperties. Both start with
        /// sType and pNext, so their bodies begin at two pointer sizes: apiVersion at +0, vendor at
        /// +8, device at +12 and the name at +20 of the properties; the UUID first in the ID block.
        /// </summary>
        static Adapter Describe(IntPtr physical)
        {
            int head = 2 * IntPtr.Size;
            IntPtr properties = Marshal.AllocHGlobal(4096), identity = Marshal.AllocHGlobal(256);
            try
            {
                for (int i = 0; i < 4096; i++) Marshal.WriteByte(properties, i, 0);
                for (int i = 0; i < 256; i++) Marshal.WriteByte(identity, i, 0);
                Marshal.WriteInt32(properties, 1000059001); Marshal.WriteIntPtr(properties, IntPtr.Size, identity);
                Marshal.WriteInt32(identity, 1000071004);
                vkGetPhysicalDeviceProperties2(physical, properties);
                uint api = (uint)Marshal.ReadInt32(properties, head);
                byte[] name = new byte[256], uuid = new byte[16];
                Marshal.Copy(IntPtr.Add(properties, head + 20), name, 0, name.Length);
                Marshal.Copy(IntPtr.Add(identity, head), uuid, 0, uuid.Length);
                return new Adapter {
                    Name = Encoding.UTF8.GetString(name, 0, Math.Max(0, Array.IndexOf(name, (byte)0))).Trim(),
                    Version = ((api >> 22) & 0x7F) + "." + ((api >> 12) & 0x3FF) + "." + (api & 0xFFF),
                    Vendor = (uint)Marshal.ReadInt32(properties, head + 8), Device = (uint)Marshal.ReadInt32(properties, head + 12),
                    Uuid = BitConverter.ToString(uuid).Replace("-", "")
                };
            }
            finally { Marshal.FreeHGlobal(properties); Marshal.FreeHGlobal(identity); }
        }
        /// <summary>
        /// Owns the instance and, once Open has run, every object of the test; Dispose destroys
        /// them in reverse order of creation and frees the unmanaged blocks the create calls read.
        /// </summary>
        sealed class Session : IDisposable
        {
            IntPtr instance, device, queue, commands;
            ulong buffer, memory, module, setLayout, layout, pipeline, pool, set, commandPool, fence;
            readonly List<IntPtr> blocks = new List<IntPtr>();
            IntPtr Block<T>(T value) where T : struct
            {
                IntPtr block = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T))); blocks.Add(block);
                Marshal.StructureToPtr(value, block, false);
                return block;
            }
            IntPtr Ansi(string text) { IntPtr block = Marshal.StringToHGlobalAnsi(text); blocks.Add(block); return block; }
            public Session()
            {
                try
                {
                    InstanceInfo info = new InstanceInfo { Type = 1, App = Block(new AppInfo { Type = 0, Name = Ansi("DriverBox"), Engine = Ansi("DriverBox"), Api = ApiVersion11 }) };
                    Check(vkCreateInstance(ref info, IntPtr.Zero, out instance), "Запуск Vulkan");
                }
                catch { Dispose(); throw; }
            }
            public IntPtr[] Devices()
            {
                uint count = 0;
                Check(vkEnumeratePhysicalDevices(instance, ref count, null), "Список видеокарт Vulkan");
                IntPtr[] devices = new IntPtr[count];
                if (count > 0) Check(vkEnumeratePhysicalDevices(instance, ref count, devices), "Список видеокарт Vulkan");
                Array.Resize(ref devices, (int)count);
                return devices;
            }
            /// <summary>
            /// The first queue family with compute, or -1.
            /// </summary>
            public static int ComputeFamily(IntPtr physical)
            {
                uint count = 0;
                vkGetPhysicalDeviceQueueFamilyProperties(physical, ref count, null);
                QueueFamily[] families = new QueueFamily[count];
                vkGetPhysicalDeviceQueueFamilyProperties(physical, ref count, families);
                for (int i = 0; i < count; i++) if ((families[i].Flags & ComputeQueue) != 0 && families[i].Count > 0) return i;
                return -1;
            }
            /// <summary>
            /// Creates the device, a host-visible coherent storage buffer of GpuTest.Elements
            /// values, the compute pipeline with its descriptor set, one command buffer and a fence.
            /// </summary>
            public void Open(IntPtr physical)
            {
                uint family = (uint)ComputeFamily(physical);
                DeviceInfo deviceInfo = new DeviceInfo { Type = 3, QueueCount = 1, Queues = Block(new QueueInfo { Type = 2, Family = family, Count = 1, Priorities = Block(1f) }) };
                Check(vkCreateDevice(physical, ref deviceInfo, IntPtr.Zero, out device), "Требуется видеокарта Vulkan");
                vkGetDeviceQueue(device, family, 0, out queue);
                BufferInfo bufferInfo = new BufferInfo { Type = 12, Size = GpuTest.Elements * 4, Usage = 0x20 };
                Check(vkCreateBuffer(device, ref bufferInfo, IntPtr.Zero, out buffer), "Буфер GPU");
                Requirements requirements;
                vkGetBufferMemoryRequirements(device, buffer, out requirements);
                AllocateInfo allocateInfo = new AllocateInfo { Type = 5, Size = requirements.Size, TypeIndex = HostMemory(physical, requirements.TypeBits) };
                Check(vkAllocateMemory(device, ref allocateInfo, IntPtr.Zero, out memory), "Память GPU");
                Check(vkBindBufferMemory(device, buffer, memory, 0), "Память GPU");
                IntPtr code = Marshal.AllocHGlobal(Shader.Length * 4); blocks.Add(code);
                Marshal.Copy((int[])(object)Shader, 0, code, Shader.Length);
                ShaderInfo shaderInfo = new ShaderInfo { Type = 16, Size = (UIntPtr)(Shader.Length * 4), Code = code };
                Check(vkCreateShaderModule(device, ref shaderInfo, IntPtr.Zero, out module), "Создание шейдера");
                SetLayoutInfo setLayoutInfo = new SetLayoutInfo { Type = 32, Count = 1, Bindings = Block(new Binding { Kind = StorageBuffer, Count = 1, Stages = ComputeStage }) };
                Check(vkCreateDescriptorSetLayout(device, ref setLayoutInfo, IntPtr.Zero, out setLayout), "Результат GPU");
                PipelineLayoutInfo layoutInfo = new PipelineLayoutInfo { Type = 30, SetCount = 1, Sets = Block(setLayout) };
                Check(vkCreatePipelineLayout(device, ref layoutInfo, IntPtr.Zero, out layout), "Создание шейдера");
                PipelineInfo pipelineInfo = new PipelineInfo { Type = 29, Layout = layout, BaseIndex = -1, Stage = new StageInfo { Type = 18, Stage = ComputeStage, Module = module, Name = Ansi("main") } };
                Check(vkCreateComputePipelines(device, 0, 1, ref pipelineInfo, IntPtr.Zero, out pipeline), "Создание шейдера");
                PoolInfo poolInfo = new PoolInfo { Type = 33, MaxSets = 1, SizeCount = 1, Sizes = Block(new PoolSize { Kind = StorageBuffer, Count = 1 }) };
                Check(vkCreateDescriptorPool(device, ref poolInfo, IntPtr.Zero, out pool), "Результат GPU");
                SetInfo setInfo = new SetInfo { Type = 34, Pool = pool, Count = 1, Layouts = Block(setLayout) };
                Check(vkAllocateDescriptorSets(device, ref setInfo, out set), "Результат GPU");
                WriteSet write = new WriteSet { Type = 35, Set = set, Count = 1, Kind = StorageBuffer, Buffers = Block(new BufferRange { Buffer = buffer, Range = GpuTest.Elements * 4 }) };
                vkUpdateDescriptorSets(device, 1, ref write, 0, IntPtr.Zero);
                CommandPoolInfo commandPoolInfo = new CommandPoolInfo { Type = 39, Flags = 2, Family = family };
                Check(vkCreateCommandPool(device, ref commandPoolInfo, IntPtr.Zero, out commandPool), "Очередь GPU");
                CommandBufferInfo commandInfo = new CommandBufferInfo { Type = 40, Pool = commandPool, Count = 1 };
                Check(vkAllocateCommandBuffers(device, ref commandInfo, out commands), "Очередь GPU");
                FenceInfo fenceInfo = new FenceInfo { Type = 8 };
                Check(vkCreateFence(device, ref fenceInfo, IntPtr.Zero, out fence), "Синхронизация GPU");
            }
            /// <summary>
            /// VkPhysicalDeviceMemoryProperties: the type count, then 8-byte types whose first
            /// field is the property flags; 6 is host-visible and host-coherent.
            /// </summary>
            static uint HostMemory(IntPtr physical, uint allowed)
            {
                IntPtr properties = Marshal.AllocHGlobal(1024);
                try
                {
                    vkGetPhysicalDeviceMemoryProperties(physical, properties);
                    int count = Marshal.ReadInt32(properties);
                    for (int i = 0; i < Math.Min(32, count); i++)
                        if ((allowed & (1u << i)) != 0 && (Marshal.ReadInt32(properties, 4 + 8 * i) & 6) == 6) return (uint)i;
                }
                finally { Marshal.FreeHGlobal(properties); }
                throw new IOException("Видеокарта не дала памяти, доступной процессору.");
            }
            /// <summary>
            /// Records count dispatches and a barrier that makes the shader's writes visible to
            /// the host, submits them and waits on the fence; like GpuTest, a batch may take at
            /// most 5 s.
            /// </summary>
            void Submit(int count, CancellationToken token)
            {
                Check(vkResetCommandBuffer(commands, 0), "Очередь GPU");
                BeginInfo begin = new BeginInfo { Type = 42, Flags = 1 };
                Check(vkBeginCommandBuffer(commands, ref begin), "Очередь GPU");
                vkCmdBindPipeline(commands, ComputeBindPoint, pipeline);
                ulong sets = set;
                vkCmdBindDescriptorSets(commands, ComputeBindPoint, layout, 0, 1, ref sets, 0, IntPtr.Zero);
                for (int i = 0; i < count; i++) { token.ThrowIfCancellationRequested(); vkCmdDispatch(commands, GpuTest.Elements / 64, 1, 1); }
                Barrier barrier = new Barrier { Type = 46, Source = 0x40, Destination = 0x2000 };
                vkCmdPipelineBarrier(commands, 0x800, 0x4000, 0, 1, ref barrier, 0, IntPtr.Zero, 0, IntPtr.Zero);
                Check(vkEndCommandBuffer(commands), "Очередь GPU");
                IntPtr submitted = Block(commands);
                SubmitInfo submit = new SubmitInfo { Type = 4, BufferCount = 1, Buffers = submitted };
                Check(vkQueueSubmit(queue, 1, ref submit, fence), "Отправка заданий GPU");
                Stopwatch watch = Stopwatch.StartNew();
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    int result = vkWaitForFences(device, 1, ref fence, 1, 10000000);
                    if (result == Success) break;
                    Check(result, "Ожидание GPU");
                    if (result != Timeout) throw new IOException("Неожиданный ответ Vulkan: " + result);
                    if (watch.ElapsedMilliseconds >= TimeoutMs) throw new IOException("GPU не ответил за " + (TimeoutMs / 1000.0).ToString() + " с. Тест остановлен; таймауты Windows не изменялись.");
                }
                Check(vkResetFences(device, 1, ref fence), "Синхронизация GPU");
                blocks.Remove(submitted); Marshal.FreeHGlobal(submitted);
            }
            public string Run(string name, int seconds, CancellationToken token, Action<GpuTest.Progress> progress)
            {
                Stopwatch stop = Stopwatch.StartNew(); long dispatches = 0; int batch = 1;
                long lastProgress = -1000;
                while (stop.Elapsed.TotalSeconds < seconds)
                {
                    token.ThrowIfCancellationRequested();
                    Stopwatch period = Stopwatch.StartNew();
                    Submit(batch, token); dispatches += batch;
                    batch = GpuTest.NextBatch(batch, period.Elapsed.TotalMilliseconds);
                    if (stop.ElapsedMilliseconds - lastProgress >= 200)
                    {
                        lastProgress = stop.ElapsedMilliseconds;
                        if (progress != null) progress(new GpuTest.Progress { Percent = Math.Min(99, (int)(stop.Elapsed.TotalSeconds * 100d / seconds)), Seconds = stop.Elapsed.TotalSeconds, Dispatches = dispatches });
                    }
                }
                token.ThrowIfCancellationRequested();
                IntPtr data;
                Check(vkMapMemory(device, memory, 0, GpuTest.Elements * 4, 0, out data), "Чтение результата GPU");
                try { int[] values = new int[GpuTest.Elements]; Marshal.Copy(data, values, 0, values.Length); GpuTest.Verify(values); }
                finally { vkUnmapMemory(device, memory); }
                // A lost device fails the run even when every value matched.
                Check(vkDeviceWaitIdle(device), "Состояние драйвера GPU");
                if (progress != null) progress(new GpuTest.Progress { Percent = 100, Seconds = stop.Elapsed.TotalSeconds, Dispatches = dispatches });
                return "Видеокарта: " + name + "\r\nВычислительный тест Vulkan: " + stop.Elapsed.TotalSeconds.ToString("F1") + " с; завершено заданий: " + dispatches + ".\r\nПроверено " + GpuTest.Elements + " результатов: расхождений и сброса драйвера не обнаружено.\r\nЭто вычислительная нагрузка, не тест всей видеопамяти или графических артефактов. Температура и процент загрузки не измерялись.";
            }
            public void Dispose()
            {
                if (device != IntPtr.Zero)
                {
                    vkDeviceWaitIdle(device);
                    if (fence != 0) vkDestroyFence(device, fence, IntPtr.Zero);
                    if (commandPool != 0) vkDestroyCommandPool(device, commandPool, IntPtr.Zero);
                    if (pool != 0) vkDestroyDescriptorPool(device, pool, IntPtr.Zero);
                    if (pipeline != 0) vkDestroyPipeline(device, pipeline, IntPtr.Zero);
                    if (layout != 0) vkDestroyPipelineLayout(device, layout, IntPtr.Zero);
                    if (setLayout != 0) vkDestroyDescriptorSetLayout(device, setLayout, IntPtr.Zero);
                    if (module != 0) vkDestroyShaderModule(device, module, IntPtr.Zero);
                    if (buffer != 0) vkDestroyBuffer(device, buffer, IntPtr.Zero);
                    if (memory != 0) vkFreeMemory(device, memory, IntPtr.Zero);
                    vkDestroyDevice(device, IntPtr.Zero); device = IntPtr.Zero;
                }
                if (instance != IntPtr.Zero) { vkDestroyInstance(instance, IntPtr.Zero); instance = IntPtr.Zero; }
                foreach (IntPtr block in blocks) Marshal.FreeHGlobal(block);
                blocks.Clear();
            }
        }
    }
}
