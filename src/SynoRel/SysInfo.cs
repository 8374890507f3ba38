using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SynoRel
{
    /// <summary>
    /// The clocks the session record and the watchdog compare, and the boot counter.
    /// </summary>
    internal static class SysInfo
    {
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);

        /// <summary>
        /// Wall clock, Unix ms.
        /// </summary>
        internal static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>
        /// Ms since boot, sleep included.
        /// </summary>
        internal static long UpMs() { return (long)GetTickCount64(); }

        /// <summary>
        /// Ms since boot without the time asleep (the counter is in 100 ns units).
        /// </summary>
        internal static long AwakeMs()
        {
            ulong t;
            QueryUnbiasedInterruptTime(out t);
            return (long)(t / 10000);
        }

        /// <summary>
        /// Windows counts boots in the registry; 0 when it cannot be read.
        /// </summary>
        internal static int BootId()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
                    return k != null && k.GetValue("BootId") is int id ? id : 0;
            }
            catch (Exception) { return 0; }
        }
    }
}
