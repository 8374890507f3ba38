/*
 * Gathers GPU and RAM figures for one process into a Sample. Read takes the process's GPU memory
 * from its per-pid GPU Process Memory instances, the adapter totals from every GPU Adapter Memory
 * instance, the process's private bytes, and RAM from GlobalMemoryStatusEx. Each of the four steps
 * fails on its own, leaving its fields at -1 and adding a tag to Err. FreeRamMb reuses the same
 * native call for a quick reading in MB.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace SynoRel
{
    /// <summary>
    /// GPU and RAM figures from Windows' own counters, in bytes. A figure that cannot be read is -1
    /// and Err names what failed.
    /// </summary>
    internal static class GpuMem
    {
        internal sealed class Sample
        {
            public long Ded = -1, Shr = -1;         // the GPU process's dedicated / shared GPU memory
            public long AdDed = -1, AdShr = -1;     // the adapters' totals
            public long Priv = -1;                  // the GPU process's private bytes
            public long FreeRam = -1, TotalRam = -1;
            public int Load = -1;                   // % of RAM in use
            public string Err;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        /// <summary>
        /// A pid of 0 or below fails only the GPU-counter step, with "proc no gpu pid"; the adapter
        /// and RAM steps still run.
        /// </summary>
        internal static Sample Read(int pid)
        {
            var s = new Sample();
            var err = new List<string>();
            try
            {
                if (pid <= 0) throw new ArgumentException("no gpu pid");
                // Instance names in this category begin with pid_<id>_. The trailing underscore
                // keeps pid 12 from matching pid_123_.
                string[] mine = Instances("GPU Process Memory", "pid_" + pid + "_");
                if (mine.Length == 0) throw new InvalidOperationException("no counter for pid " + pid);
                s.Ded = Sum("GPU Process Memory", "Dedicated Usage", mine);
                s.Shr = Sum("GPU Process Memory", "Shared Usage", mine);
            }
            catch (Exception e) { err.Add("proc " + e.Message); }
            try
            {
                string[] all = Instances("GPU Adapter Memory", "");
                if (all.Length == 0) throw new InvalidOperationException("no adapter counter");
                s.AdDed = Sum("GPU Adapter Memory", "Dedicated Usage", all);
                s.AdShr = Sum("GPU Adapter Memory", "Shared Usage", all);
            }
            catch (Exception e) { err.Add("adapter " + e.Message); }
            try { using (Process p = Process.GetProcessById(pid)) s.Priv = p.PrivateMemorySize64; }
            catch (Exception e) { err.Add("priv " + e.GetType().Name); }
            MEMORYSTATUSEX m;
            if (Status(out m))
            {
                s.FreeRam = (long)m.ullAvailPhys;
                s.TotalRam = (long)m.ullTotalPhys;
                s.Load = (int)m.dwMemoryLoad;
            }
            else err.Add("ram");
            // Err joins the failed steps' tags, e.g. "adapter no adapter counter; ram", and stays
            // null when all four succeed.
            s.Err = err.Count > 0 ? string.Join("; ", err) : null;
            return s;
        }

        /// <summary>
        /// Free RAM in MB and the load in %, -1 when unknown.
        /// </summary>
        internal static long FreeRamMb(out int load)
        {
            MEMORYSTATUSEX m;
            if (!Status(out m)) { load = -1; return -1; }
            load = (int)m.dwMemoryLoad;
            // Integer division drops the remainder: 1,572,864,000 bytes free gives 1500 MB.
            return (long)(m.ullAvailPhys / (1024 * 1024));
        }

        private static bool Status(out MEMORYSTATUSEX m)
        {
            // dwLength must hold the struct's size, 64 bytes, before the call. A missing export or
            // marshalling error also reads as false.
            m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            try { return GlobalMemoryStatusEx(ref m); }
            catch (Exception) { return false; }
        }

        private static string[] Instances(string category, string prefix)
        {
            return new PerformanceCounterCategory(category).GetInstanceNames()
                .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private static long Sum(string category, string counter, string[] instances)
        {
            long total = 0;
            foreach (string i in instances)
                using (var c = new PerformanceCounter(category, counter, i, true)) total += c.RawValue;
            return total;
        }
    }
}
