/*
 * Declares the Windows OutputDebugStringW call, which sends a Unicode string to an attached
 * debugger.
 */
using System.Runtime.InteropServices;

namespace ElroZo.Api
{
    internal class SafeNativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "OutputDebugStringW", CharSet = CharSet.Unicode, ThrowOnUnmappableChar = true)]
        public static extern void OutputDebugString(string message);
    }
}
