/*
 * Asks the Desktop Window Manager for a dark or light caption and the main-window system backdrop
 * on a WPF window. This is done through two DwmSetWindowAttribute calls, each of which passes a
 * 4-byte int by reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SnowLyrics
{
    /// <summary>对话框的 Win11 云母背景与标题栏明暗。HRESULT 一律忽略，旧系统保持默认外观。</summary>
    internal static class Dwm
    {
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMSBT_MAINWINDOW = 2;

        public static void ApplyMica(Window win, bool light)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(win).Handle;
                // The handle stays zero until the window's native source exists, so a call made
                // too early does nothing instead of failing.
                if (hwnd == IntPtr.Zero) return;
                int dark = light ? 0 : 1;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
                int backdrop = DWMSBT_MAINWINDOW;
                DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int));
            }
            catch { }
        }
    }
}
