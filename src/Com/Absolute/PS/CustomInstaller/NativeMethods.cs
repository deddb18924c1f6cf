using System;
using System.Runtime.InteropServices;

namespace Com.Absolute.PS.CustomInstaller
{
    /// <summary>
    /// Windows functions that RegistryHelper calls through P/Invoke.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Tells whether the given process runs under WOW64; answers false when the call fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsWow64Process([In] IntPtr hProcess, [Out, MarshalAs(UnmanagedType.Bool)] out bool wow64Process);
    }
}
