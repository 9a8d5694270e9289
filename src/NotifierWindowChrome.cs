/*
 * Asks DWM to give a window a dark frame.
 */
using System;
using System.Runtime.InteropServices;

namespace GalbeRa
{
    internal static class NotifierWindowChrome
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        internal static void ApplyDark(IntPtr window)
        {
            if (window == IntPtr.Zero) return;
            try
            {
                int enabled = 1;
                // Both attribute ids are set to 1; return codes are ignored and any exception is
                // swallowed.
                DwmSetWindowAttribute(window, 20, ref enabled, sizeof(int));
                DwmSetWindowAttribute(window, 19, ref enabled, sizeof(int));
            }
            catch
            {
            }
        }
    }
}
