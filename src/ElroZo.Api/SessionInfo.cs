/*
 * Reads the current Windows session's user name and session id, and any session's user name,
 * through WTSQuerySessionInformation, freeing every returned buffer in a finally block. The
 * session id lookup first checks the client protocol type, then reads the id on either path.
 * Failed lookups reach callers of SessionId as 0.
 */
using System;
using System.Runtime.InteropServices;

namespace ElroZo.Api
{
    public class SessionInfo
    {
        /// <summary>
        /// Session id -1 asks the API for the caller's own session.
        /// </summary>
        private const int WTS_CURRENT_SESSION = -1;
        public static string UserName
        {
            get 
            {
                var user = GetTermServerUser();
                return user.ToLower();
            }
        }
        
        public static int SessionId
        {
            get 
            {
                var i = GetTermServerSessionId();
                // Clamps failure and non-positive ids to 0: -1 becomes 0, while 3 stays 3.
                if (i <= 0)
                {
                    return 0;
                }
                else
                {
                    return i;
                }
            }
        }

        /// <summary>
        /// Returns the user name for the given session id, read as an ANSI string, or null when the
        /// query returns no bytes.
        /// </summary>
        public static string GetUserNameForSession( int session )
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint strLen;
                NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, session, NativeMethods.WTS_INFO_CLASS.WTSUserName, out buffer, out strLen);
                if (strLen > 0)
                {
                    return Marshal.PtrToStringAnsi(buffer);
                }
            }
            finally
            {
                // Runs on the early return too, so the buffer is released whichever path is taken.
                NativeMethods.WTSFreeMemory(buffer);
            }

            return null;
        }

        private static string GetTermServerUser()
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint strLen;
                NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, NativeMethods.WTS_INFO_CLASS.WTSUserName, out buffer, out strLen);
                if (strLen > 0)
                {
                    return Marshal.PtrToStringAnsi(buffer);
                }
            }
            finally
            {
                NativeMethods.WTSFreeMemory(buffer);
            }

            return null;
        }

        /// <summary>
        /// Returns the session id, 0 when a console session yields no id, or -1 when the final
        /// query returns nothing.
        /// </summary>
        private static int GetTermServerSessionId()
        {
            IntPtr bufferType = IntPtr.Zero;
            try
            {
                uint strLen;
                NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, NativeMethods.WTS_INFO_CLASS.WTSClientProtocolType, out bufferType, out strLen);

                if (strLen > 0 && Marshal.ReadInt16(bufferType) == 0)
                //No RDP Connection
                {
                    // Console session: read the 32-bit session id into a separate buffer that has
                    // its own release.
                    IntPtr bufferValue = IntPtr.Zero;
                    try
                    {
                        NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, NativeMethods.WTS_INFO_CLASS.WTSSessionId, out bufferValue, out strLen);
                        if (strLen > 0)
                        {
                            return Marshal.ReadInt32(bufferValue);
                        }
                    }
                    finally
                    {
                        NativeMethods.WTSFreeMemory(bufferValue);
                    }

                    return 0;
                }

            }
            finally
            {
                NativeMethods.WTSFreeMemory(bufferType);
            }

            // Reached for non-console protocols or when the protocol query returned no bytes;
            // queries the id again directly.
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint strLen;
                NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, NativeMethods.WTS_INFO_CLASS.WTSSessionId, out buffer, out strLen);

                if (strLen > 0)
                {
                    return Marshal.ReadInt32(buffer);
                }
            }
            finally
            {
                NativeMethods.WTSFreeMemory(buffer);
            }

            return -1;
        }
    }
}
