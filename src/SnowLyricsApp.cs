using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SnowLyricsApp
{
    /// <summary>Win32 helpers and WorkerW wallpaper pixel sampling.</summary>
    internal static class Win32Helper
    {
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        public const int WS_BORDER = 0x00800000, WS_DLGFRAME = 0x00400000, WS_THICKFRAME = 0x00040000;
        public const int WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_LAYERED = 0x00080000, WS_EX_NOREDIRECTIONBITMAP = 0x00200000, WS_EX_NOACTIVATE = 0x08000000;
        public const uint LWA_ALPHA = 0x2;
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
        public const int WM_HOTKEY = 0x0312;
        public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
        public const int HK_TOGGLE_VISIBLE = 9001, HK_TOGGLE_LOCK = 9002, HK_OFFSET_MINUS = 9003, HK_OFFSET_PLUS = 9004, HK_ALIGN_LINE = 9005;
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34;
        public const uint DWMWCP_DONOTROUND = 1;
        public const uint DWMWA_COLOR_NONE = 0xFFFFFFFE;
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
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern uint RegisterWindowMessage(string lpString);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] public struct MARGINS { public int Left, Right, Top, Bottom; }
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")] public static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref uint attrValue, int attrSize);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>Begin system drag via WM_NCLBUTTONDOWN + HTCAPTION</summary>
        public static void BeginNativeDrag(IntPtr hwnd)
        {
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
            const int GWL_STYLE = -16;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            style &= ~(WS_BORDER | WS_DLGFRAME | WS_THICKFRAME);
            SetWindowLong(hwnd, GWL_STYLE, style);

            uint borderColor = DWMWA_COLOR_NONE;
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, 4);
            uint cornerPref = DWMWCP_DONOTROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPref, 4);
        }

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

        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>Toggles WS_EX_TRANSPARENT in place — preserves WS_EX_LAYERED alpha state</summary>
        public static void SetClickThrough(IntPtr hwnd, bool enable)
        {
            if (hwnd == IntPtr.Zero) return;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            bool hadLayered = (ex & WS_EX_LAYERED) != 0;
            // Ensure LAYERED is always set — required for alpha to work. TOOLWINDOW keeps it off the taskbar.
            ex |= WS_EX_LAYERED | WS_EX_TOOLWINDOW;
            if (enable) ex |= WS_EX_TRANSPARENT; else ex &= ~WS_EX_TRANSPARENT;
            SetWindowLong(hwnd, GWL_EXSTYLE, ex);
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
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] public struct TRACKMOUSEEVENT { public uint cbSize; public uint dwFlags; public IntPtr hwndTrack; public uint dwHoverTime; }

        // --- Fullscreen detection ---
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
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
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        public struct RECT { public int Left, Top, Right, Bottom; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

        /// <summary>Returns true if foreground window covers entire monitor where lyrics window resides</summary>
        public static bool IsForegroundAppFullscreen(uint ownPid, IntPtr lyricsHwnd)
        {
            try
            {
                IntPtr fg = GetForegroundWindow();
                if (fg == IntPtr.Zero) return false;
                uint fgPid;
                GetWindowThreadProcessId(fg, out fgPid);
                // The overlay's own process never counts as a full-screen app.
                if (fgPid == 0 || fgPid == ownPid) return false;
                if (!IsWindowVisible(fg) || IsIconic(fg)) return false;

                // Skip desktop / shell windows
                var cls = new StringBuilder(64);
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
                if (!GetMonitorInfo(fgMonitor, ref mi)) return false;

                // Compare with actual monitor rect (.rcMonitor), not work area
                return fgRect.Left <= mi.rcMonitor.Left + 2 && fgRect.Top <= mi.rcMonitor.Top + 2 && fgRect.Right >= mi.rcMonitor.Right - 2 && fgRect.Bottom >= mi.rcMonitor.Bottom - 2;
            }
            catch { return false; }
        }

        // --- Force visibility helpers ---
        public static readonly IntPtr HWND_TOPMOST   = new IntPtr(-1);
        public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        /// <summary>Force-show a window using Win32 API (ignores any Windows.Forms.Show state)</summary>
        public static void ForceShow(IntPtr hwnd, bool topmost = true)
        {
            // Shows and re-orders the window without activating it, so focus stays with the
            // foreground app.
            ShowWindow(hwnd, 8); // SW_SHOWNA — no activation
            SetWindowPos(hwnd, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
                SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
        }
    }

    internal static class WallpaperBackdropSampler
    {
        private static readonly object _sync = new object();
        private static string _cachedWallPath = "";
        private static DateTime _cachedWallWriteUtc = DateTime.MinValue;
        private static Bitmap _cachedWallThumb = null;
        private static Bitmap _cachedWorkerBmp = null;
        private static Rectangle _lastStaticBounds = Rectangle.Empty;
        private static string _lastStaticWallPath = "";
        private static DateTime _lastStaticWallWriteUtc = DateTime.MinValue;
        private static string _lastStaticPrevTone = "";
        private static BackdropSampleResult _lastStaticResult;
        private static bool _hasLastStaticResult;

        private sealed class DefViewOwnerFinder
        {
            public IntPtr defViewOwner;

            public bool CheckDefViewWindow(IntPtr hwnd, IntPtr lParam)
            {
                IntPtr shellView = Win32Helper.FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
                // Returning false stops EnumWindows at the first window that hosts the shell view.
                if (shellView != IntPtr.Zero) { defViewOwner = hwnd; return false; }
                return true;
            }
        }

        /// <summary>
        /// Returns the first visible WorkerW found, searching in order: the top-level window after
        /// the one hosting SHELLDLL_DefView, a child of that host, then a child of Progman. Falls
        /// back to Progman itself, or zero if there is no Progman.
        /// </summary>
        private static IntPtr FindWallpaperWindow()
        {
            DefViewOwnerFinder finder = new DefViewOwnerFinder();
            IntPtr progman = Win32Helper.FindWindow("Progman", null);
            IntPtr pHandle = IntPtr.Zero;
            finder.defViewOwner = IntPtr.Zero;
            Win32Helper.EnumWindows(new Win32Helper.EnumWindowsProc(finder.CheckDefViewWindow), IntPtr.Zero);

            if (finder.defViewOwner != IntPtr.Zero)
            {
                // With a zero parent, FindWindowEx searches top-level windows that follow
                // defViewOwner in z-order.
                pHandle = Win32Helper.FindWindowEx(IntPtr.Zero, finder.defViewOwner, "WorkerW", null);
                if (pHandle != IntPtr.Zero && Win32Helper.IsWindowVisible(pHandle)) return pHandle;
                pHandle = Win32Helper.FindWindowEx(finder.defViewOwner, IntPtr.Zero, "WorkerW", null);
                if (pHandle != IntPtr.Zero && Win32Helper.IsWindowVisible(pHandle)) return pHandle;
            }
            if (progman != IntPtr.Zero)
            {
                IntPtr tryGen = Win32Helper.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
                if (tryGen != IntPtr.Zero && Win32Helper.IsWindowVisible(tryGen)) return tryGen;
                return progman;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Only called under _sync in Sample, which the cache fields rely on. The returned bitmap
        /// belongs to the cache, so callers must not dispose it. Returns null on any failure.
        /// </summary>
        private static Bitmap TryGetStaticWallpaperThumb()
        {
            try
            {
                StringBuilder sb = new StringBuilder(520);
                if (!Win32Helper.SystemParametersInfo(Win32Helper.SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0))
                    return null;
                string path = (sb.ToString() ?? "").Trim();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                // The cache key is the path (case-insensitive) plus the last write time, so an
                // overwritten file with the same name is reloaded.
                if (_cachedWallThumb != null
                    && string.Equals(_cachedWallPath, path, StringComparison.OrdinalIgnoreCase)
                    && _cachedWallWriteUtc == stamp)
                {
                    return _cachedWallThumb;
                }

                // FileShare.ReadWrite lets the file open while another process holds it for
                // writing. The stream stays open until drawing ends, because Image.FromStream
                // needs it.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image img = Image.FromStream(fs))
                {
                    Bitmap thumb = new Bitmap(240, 135, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (Graphics gt = Graphics.FromImage(thumb))
                    {
                        gt.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        gt.DrawImage(img, 0, 0, 240, 135);
                    }
                    // The old thumbnail is disposed only after the new one is built, so a failed
                    // load leaves the previous cache intact.
                    if (_cachedWallThumb != null) { try { _cachedWallThumb.Dispose(); } catch { } }
                    _cachedWallThumb = thumb;
                    _cachedWallPath = path;
                    _cachedWallWriteUtc = stamp;
                    return _cachedWallThumb;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the defaults set below, with Valid false and Source empty, when nothing could be
        /// sampled. Any exception inside the lock is swallowed, and the result built so far is
        /// returned.
        /// </summary>
        public static BackdropSampleResult Sample(Rectangle targetBounds, string prevTone)
        {
            BackdropSampleResult result = new BackdropSampleResult();
            result.Valid = false;
            result.Tone = string.IsNullOrEmpty(prevTone) ? "dark" : prevTone;
            result.Luma = 0.25;
            result.DomRgb = "64,148,226";
            result.ShadowRgb = "14,34,64";
            result.Source = "";

            // Bounds this small return the defaults without touching any cache.
            if (targetBounds.Width < 20 || targetBounds.Height < 12) return result;

            // The bitmap caches are static and shared, so every read and write of them happens
            // under this lock.
            lock (_sync)
            {
                Bitmap sample = null;
                bool disposeSample = false;
                try
                {
                    IntPtr wallpaper = FindWallpaperWindow();
                    if (wallpaper != IntPtr.Zero)
                    {
                        Win32Helper.RECT wr;
                        if (Win32Helper.GetWindowRect(wallpaper, out wr))
                        {
                            int ww = wr.Right - wr.Left;
                            int wh = wr.Bottom - wr.Top;
                            // Windows smaller than 64 px on a side are not treated as a wallpaper
                            // surface.
                            if (ww >= 64 && wh >= 64)
                            {
                                // The capture bitmap is kept between calls and replaced only when
                                // the window size changes. It is owned by the cache, so full is
                                // never disposed here.
                                if (_cachedWorkerBmp == null || _cachedWorkerBmp.Width != ww || _cachedWorkerBmp.Height != wh)
                                {
                                    if (_cachedWorkerBmp != null) { try { _cachedWorkerBmp.Dispose(); } catch { } }
                                    _cachedWorkerBmp = new Bitmap(ww, wh, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                                }
                                Bitmap full = _cachedWorkerBmp;
                                bool ok = false;
                                using (Graphics gf = Graphics.FromImage(full))
                                {
                                    // The HDC must be released before gf is disposed, and GDI+
                                    // must not draw on gf while it is held, hence the inner
                                    // finally.
                                    IntPtr hdc = gf.GetHdc();
                                    try
                                    {
                                        // If PrintWindow fails, the window's own DC is copied
                                        // instead. Either way ok must be true before the pixels
                                        // are read.
                                        ok = Win32Helper.PrintWindow(wallpaper, hdc, (uint)Win32Helper.PW_RENDERFULLCONTENT);
                                        if (!ok)
                                        {
                                            IntPtr wdc = Win32Helper.GetDC(wallpaper);
                                            if (wdc != IntPtr.Zero)
                                            {
                                                try { ok = Win32Helper.BitBlt(hdc, 0, 0, ww, wh, wdc, 0, 0, Win32Helper.SRCCOPY); }
                                                finally { Win32Helper.ReleaseDC(wallpaper, wdc); }
                                            }
                                        }
                                    }
                                    finally { gf.ReleaseHdc(hdc); }
                                }
                                if (ok)
                                {
                                    // Clamps keep the crop inside the capture and at least 8 px on
                                    // a side. Example: ww 1920 and a target 1950 px right of the
                                    // window edge give left 1912 and cw 8.
                                    int left = Math.Max(0, Math.Min(ww - 8, targetBounds.Left - wr.Left));
                                    int top = Math.Max(0, Math.Min(wh - 8, targetBounds.Top - wr.Top));
                                    int cw = Math.Max(8, Math.Min(ww - left, targetBounds.Width));
                                    int ch = Math.Max(8, Math.Min(wh - top, targetBounds.Height));
                                    // Both sources are reduced to the same 24x12 bitmap, so
                                    // AnalyzeBitmap sees 288 pixels either way.
                                    Bitmap cropped = new Bitmap(24, 12, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                                    using (Graphics gc = Graphics.FromImage(cropped))
                                    {
                                        gc.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                                        gc.DrawImage(full, new Rectangle(0, 0, 24, 12), new Rectangle(left, top, cw, ch), GraphicsUnit.Pixel);
                                    }
                                    // A nearly black capture counts as failed, so the wallpaper
                                    // file is tried instead.
                                    if (HasNonZeroPixels(cropped)) { sample = cropped; disposeSample = true; result.Source = "WorkerW"; }
                                    else { cropped.Dispose(); }
                                }
                            }
                        }
                    }

                    if (sample == null)
                    {
                        Bitmap thumb = TryGetStaticWallpaperThumb();
                        if (thumb != null)
                        {
                            string toneKey = string.IsNullOrEmpty(prevTone) ? "" : prevTone;
                            // The key includes prevTone because the mid-luma band in AnalyzeBitmap
                            // copies it. A null and an empty prevTone share one key through
                            // toneKey. This early return happens before any crop exists, so the
                            // finally has nothing to dispose.
                            if (_hasLastStaticResult
                                && _lastStaticBounds == targetBounds
                                && string.Equals(_lastStaticWallPath, _cachedWallPath, StringComparison.OrdinalIgnoreCase)
                                && _lastStaticWallWriteUtc == _cachedWallWriteUtc
                                && string.Equals(_lastStaticPrevTone, toneKey, StringComparison.Ordinal))
                            {
                                return _lastStaticResult;
                            }
                            Screen scr = Screen.FromRectangle(targetBounds);
                            Rectangle mr = scr.Bounds;
                            // Monitor-relative fractions map straight onto the thumbnail, so the
                            // crop assumes the wallpaper spans the whole monitor. Clamps keep at
                            // least 4% of each side and keep the crop inside the image.
                            double xf = Math.Max(0, Math.Min(0.95, (double)(targetBounds.Left - mr.Left) / Math.Max(1, mr.Width)));
                            double yf = Math.Max(0, Math.Min(0.95, (double)(targetBounds.Top - mr.Top) / Math.Max(1, mr.Height)));
                            double wf = Math.Max(0.04, Math.Min(1.0 - xf, (double)targetBounds.Width / Math.Max(1, mr.Width)));
                            double hf = Math.Max(0.04, Math.Min(1.0 - yf, (double)targetBounds.Height / Math.Max(1, mr.Height)));
                            // Example: a 1920x1080 monitor at 0,0 and bounds 960,864,800x120 give
                            // xf 0.5, yf 0.8, wf 0.4167 and hf 0.1111. On the 240x135 thumb that
                            // is left 120, top 108, 100x15.
                            int left = (int)Math.Round(xf * thumb.Width);
                            int top = (int)Math.Round(yf * thumb.Height);
                            int cw = Math.Max(2, (int)Math.Round(wf * thumb.Width));
                            int ch = Math.Max(2, (int)Math.Round(hf * thumb.Height));
                            Bitmap cropped = new Bitmap(24, 12, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            using (Graphics gc = Graphics.FromImage(cropped))
                            {
                                gc.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                                gc.DrawImage(thumb, new Rectangle(0, 0, 24, 12), new Rectangle(left, top, cw, ch), GraphicsUnit.Pixel);
                            }
                            sample = cropped; disposeSample = true;
                            result.Source = "WallpaperFile";
                        }
                    }

                    if (sample != null)
                    {
                        AnalyzeBitmap(sample, prevTone, ref result);
                        // Only a valid result from the wallpaper file is memoised, because live
                        // captures can change without the path or timestamp changing.
                        if (string.Equals(result.Source, "WallpaperFile", StringComparison.Ordinal) && result.Valid)
                        {
                            _lastStaticBounds = targetBounds;
                            _lastStaticWallPath = _cachedWallPath;
                            _lastStaticWallWriteUtc = _cachedWallWriteUtc;
                            _lastStaticPrevTone = string.IsNullOrEmpty(prevTone) ? "" : prevTone;
                            _lastStaticResult = result;
                            _hasLastStaticResult = true;
                        }
                    }
                }
                catch { }
                finally
                {
                    if (disposeSample && sample != null) { try { sample.Dispose(); } catch { } }
                }
            }
            return result;
        }

        /// <summary>
        /// Checks 48 of the 288 pixels (every third column, every second row of 24x12). At least 3
        /// must have a channel sum above 12.
        /// </summary>
        private static bool HasNonZeroPixels(Bitmap bmp)
        {
            int hits = 0;
            for (int y = 0; y < bmp.Height; y += 2)
            {
                for (int x = 0; x < bmp.Width; x += 3)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.R + c.G + c.B > 12) hits++;
                }
            }
            return hits >= 3;
        }

        /// <summary>
        /// Reduces a sample to a tone, an average luma, an accent (DomRgb) and a shadow colour.
        /// Valid stays false only when the bitmap has no pixels, so callers keep Sample's defaults.
        /// </summary>
        private static void AnalyzeBitmap(Bitmap bmp, string prevTone, ref BackdropSampleResult res)
        {
            double sumLuma = 0;
            int n = 0;
            double accR = 0, accG = 0, accB = 0, accW = 0;
            double sumR = 0, sumG = 0, sumB = 0;
            for (int y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    double r = c.R, g = c.G, b = c.B;
                    // Rec. 709 luma weights, scaled to 0..1, so every threshold below compares
                    // against a 0..1 value.
                    double luma = (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
                    sumLuma += luma;
                    sumR += r; sumG += g; sumB += b;
                    n++;
                    double maxC = Math.Max(r, Math.Max(g, b));
                    double minC = Math.Min(r, Math.Min(g, b));
                    double sat = maxC > 1 ? ((maxC - minC) / maxC) : 0;
                    // Only fairly saturated pixels that are neither near black nor near white feed
                    // the accent. Weight runs from 0.446 at sat 0.14 to 1.65 at full saturation,
                    // so vivid pixels dominate.
                    if (sat > 0.14 && luma > 0.08 && luma < 0.94)
                    {
                        double w = 0.25 + (sat * 1.4);
                        accR += r * w; accG += g * w; accB += b * w; accW += w;
                    }
                }
            }
            if (n == 0) return;

            double avgLuma = sumLuma / n;
            res.Luma = Math.Round(avgLuma, 3);
            // Hysteresis band: at 0.58 or above the tone is light, at 0.46 or below it is dark,
            // and in between the previous tone is kept. For example, 0.50 stays "light" if
            // prevTone was "light"; with no prevTone the 0.52 split makes it "dark".
            if (avgLuma >= 0.58) res.Tone = "light";
            else if (avgLuma <= 0.46) res.Tone = "dark";
            else res.Tone = string.IsNullOrEmpty(prevTone) ? (avgLuma >= 0.52 ? "light" : "dark") : prevTone;

            double outR, outG, outB;
            // One qualifying pixel with sat above about 0.18 already clears 0.5; otherwise the
            // plain average colour is used.
            if (accW > 0.5) { outR = accR / accW; outG = accG / accW; outB = accB / accW; }
            else
            {
                outR = sumR / n; outG = sumG / n; outB = sumB / n;
                double md = Math.Max(outR, Math.Max(outG, outB)) - Math.Min(outR, Math.Min(outG, outB));
                // A near-grey average (channel spread under 16) gives no usable accent, so the
                // same blue as Sample's default DomRgb is used.
                if (md < 16) { outR = 64; outG = 148; outB = 226; }
            }
            int dr = Math.Max(0, Math.Min(255, (int)Math.Round(outR)));
            int dg = Math.Max(0, Math.Min(255, (int)Math.Round(outG)));
            int db = Math.Max(0, Math.Min(255, (int)Math.Round(outB)));
            res.DomRgb = dr + "," + dg + "," + db;
            // Scaling blue least keeps the shadow dark and blue-tinted. Example: accent 200,100,50
            // gives 48,28,18, within 28..78, so it is used as is.
            double shR = outR * 0.24, shG = outG * 0.28, shB = outB * 0.36;
            double maxShadow = Math.Max(shR, Math.Max(shG, shB));
            // Brightest shadow channel is capped at 78 with hue kept; a too-dark shadow is lifted.
            // Example: accent 20,20,20 gives 4.8,5.6,7.2, lifted to 14.8,28,52, so the result is
            // "15,28,52".
            if (maxShadow > 78) { double sc = 78 / maxShadow; shR *= sc; shG *= sc; shB *= sc; }
            else if (maxShadow < 28) { shR = Math.Max(14, shR + 10); shG = Math.Max(28, shG + 20); shB = Math.Max(52, shB + 36); }
            res.ShadowRgb = Math.Max(8, (int)Math.Round(shR)) + "," + Math.Max(12, (int)Math.Round(shG)) + "," + Math.Max(18, (int)Math.Round(shB));
            res.Valid = true;
        }
    }
}
