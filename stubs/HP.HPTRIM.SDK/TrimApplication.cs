// Stand-in for Content Manager's SDK (HP.HPTRIM.SDK), a host program that can't be had here.
// Only the members that the trim add-in and TrimWeave call; no database behind it.
using System;

namespace HP.HPTRIM.SDK
{
    public enum Environments
    {
        TrimDesktop,
        TrimDesktopApp
    }

    public class TrimApplicationBase
    {
        public static string TrimBinariesLoadPath { get; set; }

        public static bool HasBeenInitialized { get; private set; }

        public static void Initialize()
        {
            HasBeenInitialized = true;
        }
    }

    public class TrimApplication : TrimApplicationBase
    {
        public static string SoftwareVersion => "9.4.0.0";

        public static string SDKVersion => "9.4.0.0";

        public static string BinaryPath => TrimBinariesLoadPath;

        public static string ServiceType => "Client";

        public static bool HasUserInterface { get; set; }

        public static Environments RuntimeEnvironment { get; set; }
    }

    /// <summary>A window handle, as the SDK takes an owner window.</summary>
    public struct Hwnd
    {
        private readonly IntPtr _handle;

        private Hwnd(IntPtr handle)
        {
            _handle = handle;
        }

        public static explicit operator Hwnd(IntPtr handle) => new Hwnd(handle);
    }

    public static class ObjectSelector
    {
        /// <summary>Content Manager would show the results window; the stand-in prints the search.</summary>
        public static void DisplayResults(Hwnd owner, TrimMainObjectSearch search)
        {
            Console.WriteLine("Content Manager search: " + search.SearchString);
        }
    }
}
