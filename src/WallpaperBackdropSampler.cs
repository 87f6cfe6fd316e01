/*
 * Samples the desktop background behind a screen rectangle and reduces it to a "light" or "dark"
 * tone, an average luma, a dominant RGB string and a shadow RGB string. Sample first captures the
 * window that draws the wallpaper, which FindWallpaperWindow locates, and crops the target area
 * from that capture. If the capture fails or comes back nearly black, it instead crops a 240x135
 * thumbnail of the wallpaper file. Either crop is scaled to 24x12 and passed to AnalyzeBitmap,
 * which fills the result. The cached bitmaps and the memo of the last file-based result are static
 * state used only inside Sample's lock on _sync, and TryGetStaticWallpaperThumb is only called
 * from within that lock.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SnowLyricsApp
{
    internal static class WallpaperBackdropSampler
    {
        /// <summary>
        /// Serializes Sample so the cached bitmaps and memo fields below are never touched by two
        /// threads at once.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Thumbnail cache key: the thumbnail is reused only while both the wallpaper path and its
        /// last-write UTC time match.
        /// </summary>
        private static string _cachedWallPath = "";
        private static DateTime _cachedWallWriteUtc = DateTime.MinValue;
        private static Bitmap _cachedWallThumb = null;
        /// <summary>
        /// Reused capture surface for the wallpaper window, reallocated only when the window size
        /// changes; it is never handed out or disposed by callers.
        /// </summary>
        private static Bitmap _cachedWorkerBmp = null;
        /// <summary>
        /// Memo of the last valid file-based result, keyed by target bounds, wallpaper path, write
        /// time and previous tone; _hasLastStaticResult tells whether _lastStaticResult holds one.
        /// </summary>
        private static Rectangle _lastStaticBounds = Rectangle.Empty;
        private static string _lastStaticWallPath = "";
        private static DateTime _lastStaticWallWriteUtc = DateTime.MinValue;
        private static string _lastStaticPrevTone = "";
        private static BackdropSampleResult _lastStaticResult;
        private static bool _hasLastStaticResult;

        /// <summary>
        /// EnumWindows callback state that records the first top-level window having a
        /// SHELLDLL_DefView child.
        /// </summary>
        private sealed class DefViewOwnerFinder
        {
            public IntPtr defViewOwner;

            public bool CheckDefViewWindow(IntPtr hwnd, IntPtr lParam)
            {
                IntPtr shellView = Win32Helper.FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
                // Returning false stops the enumeration at the first match.
                if (shellView != IntPtr.Zero) { defViewOwner = hwnd; return false; }
                return true;
            }
        }

        /// <summary>
        /// Picks the window to capture: a visible WorkerW that follows the DefView owner among
        /// top-level windows, else a visible WorkerW inside it, else a visible WorkerW under
        /// Progman, else Progman itself, else zero.
        /// </summary>
        private static IntPtr FindWallpaperWindow()
        {
            DefViewOwnerFinder finder = new DefViewOwnerFinder();
            IntPtr progman = Win32Helper.FindWindow("Progman", null);
            IntPtr workerW = IntPtr.Zero;
            finder.defViewOwner = IntPtr.Zero;
            Win32Helper.EnumWindows(new Win32Helper.EnumWindowsProc(finder.CheckDefViewWindow), IntPtr.Zero);

            if (finder.defViewOwner != IntPtr.Zero)
            {
                // A zero parent with the owner as child-after searches the top-level windows that
                // come after the owner.
                workerW = Win32Helper.FindWindowEx(IntPtr.Zero, finder.defViewOwner, "WorkerW", null);
                if (workerW != IntPtr.Zero && Win32Helper.IsWindowVisible(workerW)) return workerW;
                workerW = Win32Helper.FindWindowEx(finder.defViewOwner, IntPtr.Zero, "WorkerW", null);
                if (workerW != IntPtr.Zero && Win32Helper.IsWindowVisible(workerW)) return workerW;
            }
            if (progman != IntPtr.Zero)
            {
                IntPtr progmanWorkerW = Win32Helper.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
                if (progmanWorkerW != IntPtr.Zero && Win32Helper.IsWindowVisible(progmanWorkerW)) return progmanWorkerW;
                return progman;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns the cached thumbnail itself, so callers must not dispose it; returns null when
        /// the path can't be read, the file is missing, or loading throws.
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
                if (_cachedWallThumb != null
                    && string.Equals(_cachedWallPath, path, StringComparison.OrdinalIgnoreCase)
                    && _cachedWallWriteUtc == stamp)
                {
                    return _cachedWallThumb;
                }

                // FileShare.ReadWrite allows opening a file that another process holds open for
                // writing; the image and stream are closed once the thumbnail is drawn.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image img = Image.FromStream(fs))
                {
                    // Always 240x135, whatever the wallpaper's aspect, so the picture is
                    // stretched, and Sample maps monitor fractions onto this fixed size.
                    Bitmap thumb = new Bitmap(240, 135, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (Graphics gt = Graphics.FromImage(thumb))
                    {
                        gt.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        gt.DrawImage(img, 0, 0, 240, 135);
                    }
                    // The old thumbnail is disposed only after the new one is built, so a failed
                    // load leaves the previous cache in place.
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
        /// When nothing can be sampled, returns Valid false with the tone taken from prevTone (or
        /// "dark"), luma 0.25, fixed colours and an empty Source.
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

            // Areas too small to sample return the defaults without taking the lock.
            if (targetBounds.Width < 20 || targetBounds.Height < 12) return result;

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
                            if (ww >= 64 && wh >= 64)
                            {
                                if (_cachedWorkerBmp == null || _cachedWorkerBmp.Width != ww || _cachedWorkerBmp.Height != wh)
                                {
                                    if (_cachedWorkerBmp != null) { try { _cachedWorkerBmp.Dispose(); } catch { } }
                                    _cachedWorkerBmp = new Bitmap(ww, wh, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                                }
                                Bitmap full = _cachedWorkerBmp;
                                bool ok = false;
                                using (Graphics gf = Graphics.FromImage(full))
                                {
                                    // The HDC must be released in finally, because the Graphics
                                    // cannot be used while the handle is held; BitBlt from the
                                    // window DC runs only when PrintWindow fails.
                                    IntPtr hdc = gf.GetHdc();
                                    try
                                    {
                                        ok = Win32Helper.PrintWindow(wallpaper, hdc, Win32Helper.PW_RENDERFULLCONTENT);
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
                                    // Clamps the crop into the capture and keeps it at least 8 px.
                                    // Example: ww=1920, wh=1080, window at 0,0, target at
                                    // (1900,50) sized 300x100 gives left=1900, top=50,
                                    // cw=min(20,300)=20, ch=100.
                                    int left = Math.Max(0, Math.Min(ww - 8, targetBounds.Left - wr.Left));
                                    int top = Math.Max(0, Math.Min(wh - 8, targetBounds.Top - wr.Top));
                                    int cw = Math.Max(8, Math.Min(ww - left, targetBounds.Width));
                                    int ch = Math.Max(8, Math.Min(wh - top, targetBounds.Height));
                                    // Every crop is scaled to 24x12, so the analysis always reads
                                    // 288 pixels.
                                    Bitmap cropped = new Bitmap(24, 12, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                                    using (Graphics gc = Graphics.FromImage(cropped))
                                    {
                                        gc.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                                        gc.DrawImage(full, new Rectangle(0, 0, 24, 12), new Rectangle(left, top, cw, ch), GraphicsUnit.Pixel);
                                    }
                                    // A nearly black capture is discarded, which leads to the
                                    // wallpaper-file path; Source records which path produced the
                                    // sample.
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
                            // Null and empty prevTone both become "", so they match the same memo
                            // entry.
                            string toneKey = string.IsNullOrEmpty(prevTone) ? "" : prevTone;
                            if (_hasLastStaticResult
                                && _lastStaticBounds == targetBounds
                                && string.Equals(_lastStaticWallPath, _cachedWallPath, StringComparison.OrdinalIgnoreCase)
                                && _lastStaticWallWriteUtc == _cachedWallWriteUtc
                                && string.Equals(_lastStaticPrevTone, toneKey, StringComparison.Ordinal))
                            {
                                // An early return on a memo hit; the finally block disposes
                                // nothing because sample is still null.
                                return _lastStaticResult;
                            }
                            Screen scr = Screen.FromRectangle(targetBounds);
                            Rectangle mr = scr.Bounds;
                            // Position and size as fractions of the target's monitor, mapped onto
                            // the whole thumbnail. Example: a 1920-wide monitor at 0 with target
                            // Left 960 and Width 480 gives xf=0.5 and wf=0.25, so left=120 and
                            // cw=60 on the thumbnail. The caps keep the crop inside the thumbnail
                            // and at least 4% of it.
                            double xf = Math.Max(0, Math.Min(0.95, (double)(targetBounds.Left - mr.Left) / Math.Max(1, mr.Width)));
                            double yf = Math.Max(0, Math.Min(0.95, (double)(targetBounds.Top - mr.Top) / Math.Max(1, mr.Height)));
                            double wf = Math.Max(0.04, Math.Min(1.0 - xf, (double)targetBounds.Width / Math.Max(1, mr.Width)));
                            double hf = Math.Max(0.04, Math.Min(1.0 - yf, (double)targetBounds.Height / Math.Max(1, mr.Height)));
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
                            // Only the cropped copy is marked for disposal; the thumbnail stays
                            // cached.
                            sample = cropped; disposeSample = true;
                            result.Source = "WallpaperFile";
                        }
                    }

                    if (sample != null)
                    {
                        AnalyzeBitmap(sample, prevTone, ref result);
                        // Only valid file-based results are memoized; WorkerW results are
                        // recomputed on every call.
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
        /// Reads every 3rd column of every 2nd row (48 samples on 24x12) and needs at least 3 whose
        /// channel sum exceeds 12.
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
                    // Rec. 709 luma weights, scaled to 0..1.
                    double luma = (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
                    sumLuma += luma;
                    sumR += r; sumG += g; sumB += b;
                    n++;
                    double maxC = Math.Max(r, Math.Max(g, b));
                    double minC = Math.Min(r, Math.Min(g, b));
                    double sat = maxC > 1 ? ((maxC - minC) / maxC) : 0;
                    // Only colourful pixels that are neither near black nor near white feed the
                    // dominant colour, weighted by saturation: sat 0.5 gives weight 0.95.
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
            // Between 0.46 and 0.58 the previous tone is kept, which stops flicker near the
            // boundary; without one the split is at 0.52. Example: avgLuma 0.5 with prevTone
            // "light" stays "light".
            if (avgLuma >= 0.58) res.Tone = "light";
            else if (avgLuma <= 0.46) res.Tone = "dark";
            else res.Tone = string.IsNullOrEmpty(prevTone) ? (avgLuma >= 0.52 ? "light" : "dark") : prevTone;

            double outR, outG, outB;
            // Uses the weighted mean of colourful pixels when enough weight was collected;
            // otherwise uses the plain mean, replaced by the default blue when its channel spread
            // is under 16.
            if (accW > 0.5) { outR = accR / accW; outG = accG / accW; outB = accB / accW; }
            else
            {
                outR = sumR / n; outG = sumG / n; outB = sumB / n;
                double md = Math.Max(outR, Math.Max(outG, outB)) - Math.Min(outR, Math.Min(outG, outB));
                if (md < 16) { outR = 64; outG = 148; outB = 226; }
            }
            int dr = Math.Max(0, Math.Min(255, (int)Math.Round(outR)));
            int dg = Math.Max(0, Math.Min(255, (int)Math.Round(outG)));
            int db = Math.Max(0, Math.Min(255, (int)Math.Round(outB)));
            res.DomRgb = dr + "," + dg + "," + db;
            // The shadow is the dominant colour darkened with a bias toward blue. Example:
            // dominant 200,100,50 gives 48,28,18, which is within 28..78 and is kept.
            double shR = outR * 0.24, shG = outG * 0.28, shB = outB * 0.36;
            double maxShadow = Math.Max(shR, Math.Max(shG, shB));
            // The brightest shadow channel is scaled down to 78 or lifted when under 28. Example:
            // the default blue 64,148,226 gives 15.4,41.4,81.4; max 81.4 scales by 78/81.4 to
            // 14.7,39.7,78, written as "15,40,78".
            if (maxShadow > 78) { double sc = 78 / maxShadow; shR *= sc; shG *= sc; shB *= sc; }
            else if (maxShadow < 28) { shR = Math.Max(14, shR + 10); shG = Math.Max(28, shG + 20); shB = Math.Max(52, shB + 36); }
            // Per-channel floors of 8, 12 and 18 keep the shadow from reaching pure black.
            res.ShadowRgb = Math.Max(8, (int)Math.Round(shR)) + "," + Math.Max(12, (int)Math.Round(shG)) + "," + Math.Max(18, (int)Math.Round(shB));
            res.Valid = true;
        }
    }
}
