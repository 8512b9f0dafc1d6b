// Stand-in for the maker's Beans library: window flashing and activation through user32 (no-op where user32 is missing, e.g. Mono).
using System;
using System.Runtime.InteropServices;
using log4net;

namespace Beans
{
    public class WindowsHelper
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(WindowsHelper));

        [Flags]
        public enum FlashWindowFlags : uint
        {
            /// <summary>Smette di lampeggiare.</summary>
            FLASHW_STOP = 0,
            FLASHW_CAPTION = 1,
            /// <summary>Lampeggia il pulsante sulla barra delle applicazioni.</summary>
            FLASHW_TRAY = 2,
            FLASHW_ALL = 3,
            FLASHW_TIMER = 4,
            FLASHW_TIMERNOFG = 12
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public FlashWindowFlags dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Fa lampeggiare la finestra count volte, ogni timeout ms. Falso se non è stato possibile
        /// (user32 assente, come sotto Mono).
        /// </summary>
        public static bool FlashWindow(IntPtr hWnd, FlashWindowFlags flags, int count, int timeout)
        {
            FLASHWINFO info = new FLASHWINFO
            {
                hwnd = hWnd,
                dwFlags = flags,
                uCount = (uint)count,
                dwTimeout = (uint)timeout
            };
            info.cbSize = (uint)Marshal.SizeOf(info);
            try
            {
                return FlashWindowEx(ref info);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                logger.Debug("FlashWindowEx non disponibile: " + ex.Message);
                return false;
            }
        }

        /// <summary>Porta la finestra in primo piano. Falso se non è stato possibile.</summary>
        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            try
            {
                return NativeSetForegroundWindow(hWnd);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                logger.Debug("SetForegroundWindow non disponibile: " + ex.Message);
                return false;
            }
        }
    }
}
