/*
 * Win32 constants, P/Invoke declarations and small helpers for an overlay window. The helpers
 * strip frame styles and the DWM border and rounded corners, extend glass over the client area,
 * toggle click-through, force-show the window without activating it, start a native drag, and
 * report whether the foreground app fills the overlay's monitor. The wallpaper-sampling imports
 * are used by WallpaperBackdropSampler, which locates the desktop window, captures it and reads
 * the wallpaper path. The only computed static state is the registered message id, obtained once
 * during type initialization and the same for every process that registers that string.
 */
using System;
using System.Text;

namespace SnowLyricsApp
{
    /// <summary>Win32 helpers and WorkerW wallpaper pixel sampling.</summary>
    internal static class Win32Helper
    {
        /// <summary>
        /// GWL indices are negative offsets into window data for GetWindowLong and SetWindowLong.
        /// Those imports take int, so every style mask here is an int too.
        /// </summary>
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        public const int WS_BORDER = 0x00800000, WS_DLGFRAME = 0x00400000, WS_THICKFRAME = 0x00040000;
        public const int WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_LAYERED = 0x00080000, WS_EX_NOREDIRECTIONBITMAP = 0x00200000, WS_EX_NOACTIVATE = 0x08000000;
        public const uint LWA_ALPHA = 0x2;
        /// <summary>
        /// With SWP_NOMOVE and SWP_NOSIZE, SetWindowPos ignores the position and size arguments,
        /// which is why callers pass zeros.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
        public const int WM_HOTKEY = 0x0312;
        public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// RegisterHotKey takes these ids, and WM_HOTKEY messages carry them back in wParam, so
        /// each must differ from the others registered on the same window.
        /// </summary>
        public const int HK_TOGGLE_VISIBLE = 9001, HK_TOGGLE_LOCK = 9002, HK_OFFSET_MINUS = 9003, HK_OFFSET_PLUS = 9004, HK_ALIGN_LINE = 9005;
        /// <summary>
        /// Attribute numbers for DwmSetWindowAttribute, which receives a 4-byte uint value for
        /// each.
        /// </summary>
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34;
        public const uint DWMWCP_DONOTROUND = 1;
        /// <summary>
        /// Passed as the border colour, this value asks DWM to draw no border at all.
        /// </summary>
        public const uint DWMWA_COLOR_NONE = 0xFFFFFFFE;
        /// <summary>
        /// SPI_GETDESKWALLPAPER fills the StringBuilder with the wallpaper path.
        /// PW_RENDERFULLCONTENT asks PrintWindow to render the full content, and SRCCOPY makes
        /// BitBlt copy source pixels unchanged.
        /// </summary>
        public const uint SPI_GETDESKWALLPAPER = 0x0073;
        public const uint PW_RENDERFULLCONTENT = 0x00000002;
        public const int SRCCOPY = 0x00CC0020;

        /// <summary>Broadcast target that reaches every top-level window on the user session</summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        /// <summary>Sent to HWND_BROADCAST to ask the app to bring its settings to front</summary>
        public static readonly uint WM_SHOW_SETTINGS = RegisterWindowMessage("SnowLyrics_OpenSettings_v3");

        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hwnd, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        /// <summary>
        /// Unicode marshalling passes the string as UTF-16 to RegisterWindowMessageW.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern uint RegisterWindowMessage(string lpString);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Field order must match the native MARGINS layout of left, right, top and bottom.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] public struct MARGINS { public int Left, Right, Top, Bottom; }
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")] public static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref uint attrValue, int attrSize);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool ReleaseCapture();
        /// <summary>
        /// SendMessage is synchronous and returns only after the target window has handled the
        /// message.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>Begin system drag via WM_NCLBUTTONDOWN + HTCAPTION</summary>
        public static void BeginNativeDrag(IntPtr hwnd)
        {
            // A non-client left-button press on HTCAPTION makes Windows treat it as a press on the
            // title bar, even for a borderless window.
            const int WM_NCLBUTTONDOWN = 0x00A1;
            const int HTCAPTION = 2;
            // Releasing capture first lets the synthetic caption click start the system move loop.
            // SendMessage returns only when the drag ends.
            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }

        /// <summary>
        /// HRESULTs are ignored, so the style change still applies where these DWM attributes are
        /// not supported.
        /// </summary>
        public static void DisableWin11BorderAndShadow(IntPtr hwnd)
        {
            // Read, mask and write back, so every style bit except the three frame bits is left as
            // it was. The new frame appears only after a SetWindowPos with SWP_FRAMECHANGED, as
            // EnableFullGlass issues.
            int style = GetWindowLong(hwnd, GWL_STYLE);
            style &= ~(WS_BORDER | WS_DLGFRAME | WS_THICKFRAME);
            SetWindowLong(hwnd, GWL_STYLE, style);

            uint borderColor = DWMWA_COLOR_NONE;
            // The size argument is 4 because each attribute value is a uint.
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, 4);
            uint cornerPref = DWMWCP_DONOTROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPref, 4);
        }

        /// <summary>
        /// Order matters: styles and DWM attributes first, then glass extension, then the frame
        /// refresh that applies the style change.
        /// </summary>
        public static void EnableFullGlass(IntPtr hwnd)
        {
            DisableWin11BorderAndShadow(hwnd);
            // Margins of -1 extend the DWM frame across the whole client area.
            MARGINS m = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref m);
            // SWP_FRAMECHANGED makes the frame-style change from SetWindowLong take effect. It
            // runs after the styles are stripped.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }

        /// <summary>
        /// With LWA_ALPHA only bAlpha is used, and crKey is ignored, which is why callers pass 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>Toggles WS_EX_TRANSPARENT in place — preserves WS_EX_LAYERED alpha state</summary>
        public static void SetClickThrough(IntPtr hwnd, bool enable)
        {
            if (hwnd == IntPtr.Zero) return;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            // hadLayered is read before the styles change, so the alpha is set only when the
            // window was not already layered and any existing alpha is kept. Example: ex 0 with
            // enable true becomes LAYERED | TOOLWINDOW | TRANSPARENT, then alpha 255, fully
            // opaque.
            bool hadLayered = (ex & WS_EX_LAYERED) != 0;
            // Ensure LAYERED is always set — required for alpha to work. TOOLWINDOW keeps it off the taskbar.
            ex |= WS_EX_LAYERED | WS_EX_TOOLWINDOW;
            if (enable) ex |= WS_EX_TRANSPARENT; else ex &= ~WS_EX_TRANSPARENT;
            SetWindowLong(hwnd, GWL_EXSTYLE, ex);
            // A window that has just become layered is given full opacity here.
            if (!hadLayered) SetLayeredWindowAttributes(hwnd, 0, 255, LWA_ALPHA);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr hwnd);
        public delegate bool EnumChildProc(IntPtr hwnd, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildProc lpEnumFunc, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT lpEventTrack);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr SetCursor(IntPtr hCursor);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT lpPoint);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] public struct POINT { public int X; public int Y; }
        /// <summary>
        /// Callers must set cbSize before passing TRACKMOUSEEVENT to TrackMouseEvent.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] public struct TRACKMOUSEEVENT { public uint cbSize; public uint dwFlags; public IntPtr hwndTrack; public uint dwHoverTime; }

        // --- Fullscreen detection ---
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        /// <summary>
        /// EnumWindows calls the delegate for each top-level window, in order, before it returns,
        /// and stops early when the delegate returns false.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        /// <summary>
        /// Both calls write at most nMaxCount characters, including the terminator, so longer names
        /// are cut off.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)] public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        // --- Wallpaper sampling ---
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// Null class or title arguments match any window. A zero hwndChildAfter starts the search
        /// at the first child.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
        /// <summary>
        /// uiParam is the buffer size in characters, which the sampler takes from the StringBuilder
        /// capacity.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);
        /// <summary>
        /// Each DC from GetDC must be returned with ReleaseDC for the same window, as the sampler
        /// does in a finally block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// C# structs are sequential by default, so this matches the native RECT. Right and Bottom
        /// are exclusive, so the width is Right minus Left.
        /// </summary>
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// GetMonitorInfo reads cbSize to tell which structure it has been given.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

        /// <summary>Returns true if foreground window covers entire monitor where lyrics window resides</summary>
        public static bool IsForegroundAppFullscreen(uint ownPid, IntPtr lyricsHwnd)
        {
            // Any exception makes the method answer false, so a failed probe never reports full
            // screen.
            try
            {
                IntPtr fg = GetForegroundWindow();
                if (fg == IntPtr.Zero) return false;
                uint fgPid;
                // A pid of 0 means the lookup failed, and it is rejected on the next line.
                GetWindowThreadProcessId(fg, out fgPid);
                // The overlay's own process never counts as a full-screen app.
                if (fgPid == 0 || fgPid == ownPid) return false;
                if (!IsWindowVisible(fg) || IsIconic(fg)) return false;

                // Skip desktop / shell windows
                var cls = new StringBuilder(64);
                // The class buffer of 64 characters is enough for the shell class names compared
                // below.
                GetClassName(fg, cls, cls.Capacity);
                string clsName = cls.ToString();
                // These shell windows can cover the whole monitor, so they never count.
                if (clsName == "Progman" || clsName == "WorkerW" || clsName == "Shell_TrayWnd" || clsName == "Shell_SecondaryTrayWnd") return false;

                // Get foreground window bounds
                RECT fgRect;
                if (!GetWindowRect(fg, out fgRect)) return false;

                // Find the monitor the foreground window lives on (nearest)
                IntPtr fgMonitor = MonitorFromWindow(fg, 2u);
                if (fgMonitor == IntPtr.Zero) return false;

                // We only care about the same monitor as our lyrics window
                IntPtr lyricsMonitor = IntPtr.Zero;
                if (lyricsHwnd != IntPtr.Zero)
                {
                    lyricsMonitor = MonitorFromWindow(lyricsHwnd, 2u);
                    // If the overlay's monitor cannot be found, no same-monitor filter is applied.
                    if (lyricsMonitor != IntPtr.Zero && fgMonitor != lyricsMonitor) return false; // foreground app is on a different monitor
                }

                // Get monitor bounds
                MONITORINFO mi = new MONITORINFO();
                // GetMonitorInfo requires cbSize to be set first.
                mi.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MONITORINFO));
                // The comparison that follows allows 2 px of slack on each edge. On a 1920x1080
                // monitor at 0,0, a window from -8,-8 to 1928,1088 counts as full screen, but one
                // with Top 3 does not.
                if (!GetMonitorInfo(fgMonitor, ref mi)) return false;

                // Compare with actual monitor rect (.rcMonitor), not work area
                return fgRect.Left <= mi.rcMonitor.Left + 2 && fgRect.Top <= mi.rcMonitor.Top + 2 && fgRect.Right >= mi.rcMonitor.Right - 2 && fgRect.Bottom >= mi.rcMonitor.Bottom - 2;
            }
            catch { return false; }
        }

        // --- Force visibility helpers ---
        public static readonly IntPtr HWND_TOPMOST   = new IntPtr(-1);
        /// <summary>
        /// These special insert-after handles move a window into the topmost band or out of it.
        /// </summary>
        public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        /// <summary>Force-show a window using Win32 API (ignores any Windows.Forms.Show state)</summary>
        public static void ForceShow(IntPtr hwnd, bool topmost = true)
        {
            // Shows and re-orders the window without activating it, so focus stays with the
            // foreground app.
            ShowWindow(hwnd, 8); // SW_SHOWNA — no activation
            // SWP_NOZORDER is left out so the window changes z-order band. HWND_NOTOPMOST places
            // it at the top of the non-topmost windows.
            SetWindowPos(hwnd, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
                SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
        }
    }
}
