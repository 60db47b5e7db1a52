using System;
using System.Runtime.InteropServices;

namespace Daybreak.Win32 {
    public class WinMessages {

        [DllImport("user32", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        public static void BroadcastWindowMessage(int messageId) {
            PostMessage(HWND_BROADCAST, messageId, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Force a window to be shown back to the top.
        /// </summary>
        /// <param name="hWnd">The window handle</param>
        /// <returns>If a window was shown back to the top</returns>
        public static bool ShowWindow(IntPtr hWnd) {
            return WinMessages.ShowWindow(hWnd, SW_SHOWNORMAL);
        }
    }
}
