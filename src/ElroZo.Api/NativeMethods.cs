/*
 * Declares Win32 P/Invoke entry points for querying Terminal Services session data and for
 * finding, reading and activating top-level windows, plus the information-class enum passed to the
 * session query. SessionInfo and WindowHelper call these, and buffers returned by the session
 * query must be released through WTSFreeMemory.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ElroZo.Api
{
    /// <summary>
    /// Win32 native methods
    /// </summary>
    internal static class NativeMethods
    {
        #region wtsapi32.dll imports

        /// <summary>
        /// IntPtr.Zero as hServer means the local server; on success ppBuffer points to memory the
        /// API allocated and pBytesReturned holds its size in bytes.
        /// </summary>
        [DllImport( "Wtsapi32.dll", SetLastError = true )]
        public static extern bool WTSQuerySessionInformation(
            IntPtr hServer,          // handle to terminal server
            int sessionId,           // session identifier
            WTS_INFO_CLASS wtsInfoClass,     // information class
            out IntPtr ppBuffer, // pointer to buffer
            out uint pBytesReturned   // returned size
        );

        [DllImport( "Wtsapi32.dll" )]
        public static extern void WTSFreeMemory( IntPtr pointer );

        #endregion wtsapi32.dll imports

        #region user32 imports

        [DllImport( "User32.dll", CharSet = CharSet.Unicode, ThrowOnUnmappableChar = true )]
        public static extern IntPtr FindWindow( string lpClassName, string lpWindowName );

        [DllImport( "User32.dll" )]
        public static extern bool SetForegroundWindow( IntPtr handle );

        [DllImport( "User32.dll" )]
        public static extern bool ShowWindow( IntPtr handle, int nCmdShow );

        [DllImport( "User32.dll" )]
        public static extern bool IsIconic( IntPtr handle );

        /// <summary>
        /// Fills at most maxCount characters including the terminator, so callers size the builder
        /// from GetWindowTextLength plus one.
        /// </summary>
        [DllImport( "User32.dll", CharSet = CharSet.Unicode, ThrowOnUnmappableChar = true )]
        public static extern int GetWindowText( IntPtr hWnd, StringBuilder strText, int maxCount );

        [DllImport( "User32.dll" )]
        public static extern int GetWindowTextLength( IntPtr hWnd );
        /// <summary>
        /// Called once per top-level window; returning false stops EnumWindows early.
        /// </summary>
        public delegate bool EnumWindowsProc( IntPtr hWnd, IntPtr lParam );


        [DllImport( "User32.dll" )]
        public static extern bool EnumWindows( EnumWindowsProc enumProc, IntPtr lParam );

        #endregion

        #region helpers

        /// <summary>
        /// Members rely on implicit numbering from zero, which must match the Win32 WTS_INFO_CLASS
        /// order, so inserting or reordering entries changes which information is queried.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            /// <summary>
            /// Read as a 16-bit value from the returned buffer; 0 means a console session.
            /// </summary>
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        #endregion helpers
    }
}
