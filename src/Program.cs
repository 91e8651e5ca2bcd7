using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Text;

namespace netshprop
{
    static class Program
    {
        /// <summary>
        /// Exit codes are negative so callers can tell each failure case apart from a normal zero
        /// exit.
        /// </summary>
        private const int SHARE_NOT_SPECIFIED = -1;
        private const int SHARE_DOES_NOT_EXIST = -2;
        private const int INVOCATION_FAILED = -3;

        public const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;

        public const int SHOP_FILEPATH = 0x00000002;

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hLibModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibraryEx(string lpFileName,
            IntPtr hFile, uint dwFlags);

        [DllImport("shell32.dll", SetLastError = true)]
        public static extern bool SHObjectProperties(IntPtr hwnd, int shopObjectType,
            [MarshalAs(UnmanagedType.LPWStr)] string pszObjectName, [MarshalAs(UnmanagedType.LPWStr)] string pszPropertyPage);

        public delegate bool EnumWindowsProc(IntPtr hwnd,
            Int32 lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc callPtr, IntPtr lPar);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int LoadStringW(IntPtr hInstance, uint uID,
                                    StringBuilder lpBuffer, int nBufferMax);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFO
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        [DllImport("kernel32.Dll", CharSet = CharSet.Unicode)]
        public static extern short GetVersionEx(ref OSVERSIONINFO o);

        private static List<IntPtr> GetTopLevelWindowHandles()
        {
            List<IntPtr> windows = new List<IntPtr>();
            // EnumWindows lists every top-level window on the desktop, not only this process's
            // windows.
            EnumWindows((IntPtr hwnd, int lParam) =>
                {
                    windows.Add(hwnd);
                    return true;
                }, IntPtr.Zero);
            return windows;
        }

        private static string GetStringResource(IntPtr hModuleInstance, uint uiStringID)
        {
            // Page names longer than the buffer are cut off.
            StringBuilder sb = new StringBuilder(255);
            // The capacity passed is one more than the builder's capacity, 255 + 1 = 256
            // characters.
            LoadStringW(hModuleInstance, uiStringID, sb, sb.Capacity + 1);
            return sb.ToString();
        }

        private static bool IsXP(OSVERSIONINFO os)
        {
            // if the OS is XP, majorVersion will be 5, minorVersion > 0
            if (os.dwMajorVersion == 5 && os.dwMinorVersion > 0)
            {
                return true;
            }

            return false;
        }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                // Exit stops the process here, so args[0] below is only read when an argument
                // exists.
                Environment.Exit(SHARE_NOT_SPECIFIED);
            }
            string StringPath = args[0];

            // Only directories pass; a path to a file exits with the same code as a missing
            // folder.
            if (!System.IO.Directory.Exists(StringPath))
            {
                Environment.Exit(SHARE_DOES_NOT_EXIST);
            }

            IntPtr moduleHandle   = IntPtr.Zero;
            
            OSVERSIONINFO os = new OSVERSIONINFO();
            // GetVersionEx requires the size field set before the call; the struct with its
            // 128-char string marshals to the size it expects.
            os.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
            GetVersionEx(ref os);

            try
            {
                // If ntshrui cannot be loaded, moduleHandle stays zero and LoadStringW then reads
                // from the executable's own resources.
                moduleHandle = LoadLibraryEx("ntshrui", IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);

                string stringResource;
                // The resource id of the sharing page name differs by OS: 103 when major version
                // is 5 with minor above 0, 3200 for everything else.
                if (IsXP(os))
                {
                    stringResource = GetStringResource(moduleHandle, 103);
                }
                else  // otherwise assume the OS is 7 or greater
                {
                    // The name of the share properties page is stored as a string resource inside ntshrui.
                    // We get the actual localized string by supplying https://msdn.microsoft.com/en-us/library/windows/desktop/ms648021(v=vs.85).aspx 
                    // with the module handle and the string resource we desire.
                    stringResource = GetStringResource(moduleHandle, 3200);
                }
                
                // Get a list of window handles before we invoke SHObjectProperties
                List<IntPtr> before = GetTopLevelWindowHandles();

                // SHObjectProperties returns once the dialog is requested, not when it closes, so
                // the window polling below is what keeps the process alive while the dialog is
                // open.
                if (!SHObjectProperties(IntPtr.Zero, SHOP_FILEPATH, StringPath, stringResource))
                {
                    // Environment.Exit does not unwind to the finally block, so the library handle
                    // is not freed on this path.
                    Environment.Exit(INVOCATION_FAILED);
                }

                // Wait for the share properties dialog pop up
                Thread.Sleep(2000);

                // Get another the list of handles after invocation
                List<IntPtr> after = GetTopLevelWindowHandles();

                // Spicy hack to isolate the window handle of the newly opened property sheet
                List<IntPtr> newHandles = new List<IntPtr>();
                // New windows are found by set difference of top-level handles taken before and
                // after the call. Any unrelated window opened in that interval is counted too, and
                // its closing also ends the wait.
                foreach (var curHandle in after)
                {
                    // If we found a window that is new...
                    if (!before.Contains(curHandle))
                    {
                        // Keep track of that window. We need to ensure that it is removed from window list before exiting.
                        newHandles.Add(curHandle);
                    }
                }

                // Let's ensure that we actually found an additional window handle
                bool dialogClosed = newHandles.Count == 0;
                // Loop ends once any one window that appeared after the call is gone. If no new
                // window was found, dialogClosed starts true and the process exits at once without
                // waiting.
                while(!dialogClosed)
                {
                    // The dialog is meant for someone to click Apply/Cancel/Share/Ok in it,
                    // and it must be visible in order for us to retrieve window handles.
                    // We retrieve all the current window handles and assume that once the
                    // dialog is closed one of the newHandles will be missing.
                    // Until then we keep looping.
                    List<IntPtr> nowHandles = GetTopLevelWindowHandles();
                    foreach(var curHandle in newHandles)
                    {
                        if(!nowHandles.Contains(curHandle))
                        {
                            // Stop "sleep"ing
                            dialogClosed = true;
                            break;
                        }
                    }

                    // Sleep for 0.50 seconds
                    Thread.Sleep(500);
                }
            }
            finally
            {
                // Free the library and exit
                FreeLibrary(moduleHandle);
            }
        }
    }
}
