/*
 * Imports kernel32 CreateFile and returns a SafeFileHandle, the handle type the CfApi placeholder
 * calls take; SetLastError keeps the Win32 error readable on failure.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CysaNex.Provider;

internal static class NativeMethods
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);
}
