/*
 * Finds top-level windows by title text and activates them, restoring minimised ones first.
 * BringProcessToFront enumerates all windows through EnumWindows, filters them by substring, then
 * by title prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ElroZo.Api
{
    public class WindowHelper
    {
        /// <summary>
        /// Win32 ShowWindow command that restores a minimised window.
        /// </summary>
        const int SW_RESTORE = 9;

        public static void BringWindowToFront(IntPtr handle)
        {
            // Restore window if minimised
            if (NativeMethods.IsIconic(handle))
            {
                NativeMethods.ShowWindow(handle, SW_RESTORE);
            }

            NativeMethods.SetForegroundWindow(handle);
        }

        /// <summary>
        /// Activates every window whose title starts with title and returns true if any did; e.g.
        /// title Foo activates "Foo - Main" but not "My Foo", though both pass the substring
        /// filter.
        /// </summary>
        public static bool BringProcessToFront(string title)
        {
            var found = false;

            foreach (var handle in FindWindowsWithText(title))
            {
                var text = GetWindowText(handle); 
                if (text.StartsWith(title))
                {
                    found = true;
                    BringWindowToFront(handle);
                }
            }

            return found;
        }

        public static string GetWindowText(IntPtr hWnd)
        {
            var size = NativeMethods.GetWindowTextLength(hWnd);
            if (size > 0)
            {
                // One extra slot for the terminating null, since the length excludes it.
                var builder = new StringBuilder(size + 1);
                NativeMethods.GetWindowText(hWnd, builder, builder.Capacity);
                return builder.ToString();
            }

            // A zero length, including when the call fails, gives an empty string.
            return String.Empty;
        }

        static IEnumerable<IntPtr> FindWindows(NativeMethods.EnumWindowsProc filter)
        {
            List<IntPtr> windows = new List<IntPtr>();

            NativeMethods.EnumWindows(delegate (IntPtr wnd, IntPtr param) 
            {
                if (filter(wnd, param))
                {
                    // only add the windows that pass the filter
                    windows.Add(wnd);
                }

                // but return true here so that we iterate all windows
                return true;
            }, IntPtr.Zero);

            // EnumWindows has finished when it returns, so the list is complete.
            return windows;
        }

        public static IEnumerable<IntPtr> FindWindowsWithText(string titleText)
        {
            return FindWindows(delegate (IntPtr wnd, IntPtr param)
            {
                return GetWindowText(wnd).Contains(titleText);
            });
        }
    }
}
