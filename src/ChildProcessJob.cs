/*
 * A Windows job object that ends the processes attached to it when it is closed, so a child
 * worker cannot outlive the DriverBox process that started it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DriverBox
{
    /// <summary>
    /// Creates an unnamed Windows job object whose only limit is kill-on-close, and lets callers
    /// add started processes to it. The constructor creates and configures the job, Attach puts a
    /// process into it, and Dispose closes the single handle, at which point Windows ends every
    /// attached process. The instance must therefore stay undisposed for exactly as long as the
    /// children should keep running.
    /// </summary>
    internal sealed class ChildProcessJob : IDisposable
    {
        const int ExtendedLimitInformation = 9;
        const uint KillOnJobClose = 0x2000;
        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public UIntPtr MinimumWorkingSet, MaximumWorkingSet; public uint ActiveProcesses; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimits { public BasicLimits Basic; public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits information, uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);
        IntPtr job;
        public ChildProcessJob()
        {
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось создать объект задания для процесса GPU.");
            ExtendedLimits limits = new ExtendedLimits();
            // Only the kill-on-close flag is set; every other limit stays zero, so no time, memory
            // or process-count limit applies.
            limits.Basic.Flags = KillOnJobClose;
            if (!SetInformationJobObject(job, ExtendedLimitInformation, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits))))
            {
                // The error code is read before Dispose, because CloseHandle inside it can replace
                // the thread's last Win32 error.
                Win32Exception error = new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось настроить объект задания для процесса GPU.");
                Dispose();
                throw error;
            }
        }
        public void Attach(Process process)
        {
            // On failure this throws and the process keeps running outside the job.
            if (!AssignProcessToJobObject(job, process.Handle)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось привязать процесс GPU к объекту задания.");
        }
        /// <summary>
        /// Closing the last handle to the job ends every process still attached to it.
        /// </summary>
        public void Dispose()
        {
            // Zeroing the field makes any later Dispose do nothing, including one after the
            // constructor's own failure path.
            if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
        }
    }
}
