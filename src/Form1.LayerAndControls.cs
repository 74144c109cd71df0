/*
 * Supplies the drawing and control layer of the countdown window: bitmap helpers find the visible
 * extent of an image and premultiply its pixels by alpha and an opacity factor, and UpdateLayer
 * pushes such a bitmap into the window through UpdateLayeredWindow with per-pixel alpha. Public
 * getters, setters and toggles expose the countdown, position, appearance and slide features, most
 * of them writing their value under HKCU\SOFTWARE\quateVel. The three slide toggles share one
 * rule: pptTimer keeps running while any of pptAutoEnabled, showSlideInfoEnabled or pureSlideMode
 * is on. StartSlideShow finds a running PowerPoint or WPS instance through COM, starts its show,
 * brings the show window forward and then puts the countdown back on top.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Media;
using System.Linq;
using QRCoder;

namespace _quateVel
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns the smallest rectangle enclosing every pixel with alpha above 8, or
        /// Rectangle.Empty if there is none. Example: opaque pixels only at (2,3) and (5,7) give
        /// left 2, top 3, right 5, bottom 7, so FromLTRB(2,3,6,8), a 4 by 5 rectangle.
        /// </summary>
        private static Rectangle FindInkBounds(Bitmap bitmap)
        {
            var format = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            // Locking as Format32bppArgb yields 4 bytes per pixel in B, G, R, A order, so alpha
            // sits at offset 3.
            var bitmapBits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, format);
            try
            {
                // Rows are addressed by stride, the byte length of one locked row, rather than by
                // Width times 4.
                int stride = bitmapBits.Stride;
                var pixels = new byte[stride * bitmap.Height];
                Marshal.Copy(bitmapBits.Scan0, pixels, 0, pixels.Length);
                // The extremes start inverted so the first visible pixel sets all four; right
                // staying at -1 means nothing was found.
                int left = bitmap.Width, right = -1, top = bitmap.Height, bottom = -1;
                for (int y = 0; y < bitmap.Height; y++)
                {
                    int rowIndex = y * stride;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var alpha = pixels[rowIndex + x * 4 + 3];
                        // Alpha of 8 or less counts as empty, so faint antialiased fringes do not
                        // widen the bounds.
                        if (alpha <= 8) continue;
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
                }
                // FromLTRB treats right and bottom as exclusive, hence the +1 on the last visible
                // column and row.
                return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            }
            finally
            {
                bitmap.UnlockBits(bitmapBits);
            }
        }

        /// <summary>
        /// Works in place: each pixel's alpha is scaled by opacity and its colour channels are then
        /// multiplied by that new alpha, giving the premultiplied form that AC_SRC_ALPHA blending
        /// in UpdateLayer expects.
        /// </summary>
        private static void PremultiplyAlpha(Bitmap bitmap, double opacity)
        {
            // Opacity is mapped to 0..255 and clamped; 0.5 gives Math.Round(127.5), which rounds
            // to even, so 128.
            int alpha = Math.Max(0, Math.Min(255, (int)Math.Round(opacity * 255)));
            var format = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            var bitmapBits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, format);
            try
            {
                // With 32 bits per pixel each 4-byte step lands on one pixel, so the whole buffer
                // is walked as a flat pixel array.
                int length = Math.Abs(bitmapBits.Stride) * bitmap.Height;
                var pixels = new byte[length];
                Marshal.Copy(bitmapBits.Scan0, pixels, 0, length);
                for (int i = 0; i < length; i += 4)
                {
                    var source = pixels[i + 3];
                    // A fully transparent pixel gets its colour zeroed, since a premultiplied
                    // channel must not exceed its alpha.
                    if (source == 0) { pixels[i] = pixels[i + 1] = pixels[i + 2] = 0; continue; }
                    // Example: source alpha 200 with alpha 128 gives 25600 / 255 = 100 in integer
                    // math; a channel of 255 then becomes 255 * 100 / 255 = 100.
                    var effective = source * alpha / 255;
                    // A pixel that had any alpha is kept at least at 1, so even opacity 0 leaves
                    // such pixels faintly present instead of fully transparent.
                    if (effective == 0) effective = 1;
                    pixels[i + 3] = (byte)effective;
                    // At full alpha the multiply would leave channels unchanged, so it is skipped.
                    if (effective != 255)
                    {
                        pixels[i] = (byte)(pixels[i] * effective / 255);
                        pixels[i + 1] = (byte)(pixels[i + 1] * effective / 255);
                        pixels[i + 2] = (byte)(pixels[i + 2] * effective / 255);
                    }
                }
                // The buffer is written back before UnlockBits in the finally block commits it to
                // the bitmap.
                Marshal.Copy(pixels, 0, bitmapBits.Scan0, length);
            }
            finally
            {
                bitmap.UnlockBits(bitmapBits);
            }
        }

        /// <summary>
        /// The window is sized to the bitmap; its position is left unchanged because no destination
        /// point is passed.
        /// </summary>
        private void UpdateLayer(Bitmap bitmap)
        {
            int exStyle = GetWindowLong(Handle, GWL_EXSTYLE);
            // UpdateLayeredWindow fails on a window without WS_EX_LAYERED, so the style is added
            // once if missing.
            if ((exStyle & WS_EX_LAYERED) == 0) SetWindowLong(Handle, GWL_EXSTYLE, exStyle | WS_EX_LAYERED);
            var screen = GetDC(IntPtr.Zero);
            var memory = CreateCompatibleDC(screen);
            // GetHbitmap creates a GDI bitmap owned by the caller, which is why the finally block
            // deletes it.
            var hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            // Selecting the bitmap into the memory DC makes it the blend source; the previous
            // object is kept so it can be reselected.
            var oldBitmap = SelectObject(memory, hBitmap);
            try
            {
                var size = new Size(bitmap.Width, bitmap.Height);
                var sourcePoint = new Point(0, 0);
                // SourceConstantAlpha 255 adds no global fade, so only the per-pixel alpha in the
                // bitmap controls transparency.
                var blend = new BLENDFUNCTION
                {
                    BlendOp = AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = AC_SRC_ALPHA
                };
                UpdateLayeredWindow(Handle, screen, IntPtr.Zero, ref size, memory, ref sourcePoint, 0, ref blend, ULW_ALPHA);
            }
            finally
            {
                // The bitmap is deselected before it is deleted, then the memory DC is deleted and
                // the screen DC released, undoing each acquisition in reverse.
                SelectObject(memory, oldBitmap);
                DeleteObject(hBitmap);
                DeleteDC(memory);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }

        /// <summary>
        /// Pausing records manualOverride as true; resuming clears it and resets alarmTriggered and
        /// preAlertTriggered so both can fire again in the new run.
        /// </summary>
        public void ToggleCountdown()
        {
            if (isCountingDown)
            {
                manualOverride = true;
                isCountingDown = false;
                timer1.Stop();
            }
            else
            {
                manualOverride = false;
                alarmTriggered = false;
                preAlertTriggered = false;
                isCountingDown = true;
                timer1.Start();
            }
            UpdateSlideToolTip();
        }

        /// <summary>
        /// No range check is done; the value is shown at once through UpdateDisplay.
        /// </summary>
        public void SetRemainingSeconds(int seconds)
        {
            remainingSeconds = seconds;
            UpdateDisplay();
        }

        public string GetCountdownState()
        {
            return isCountingDown ? "运行中" : "已暂停";
        }

        public int GetRemainingSeconds()
        {
            return remainingSeconds;
        }

        public bool IsCountingDown()
        {
            return isCountingDown;
        }

        /// <summary>
        /// Positions are inset 50 px inside the working area of the screen holding the form, and
        /// each move is persisted with SaveWindowLocation.
        /// </summary>
        public void MoveToRightTop()
        {
            Screen screen = Screen.FromControl(this);
            Rectangle area = screen.WorkingArea;
            this.Location = new Point(area.Right - this.Width - 50, area.Top + 50);
            SaveWindowLocation();
        }

        public void MoveToLeftTop()
        {
            Screen screen = Screen.FromControl(this);
            Rectangle area = screen.WorkingArea;
            this.Location = new Point(area.Left + 50, area.Top + 50);
            SaveWindowLocation();
        }

        public void MoveToTopCenter()
        {
            Screen screen = Screen.FromControl(this);
            Rectangle area = screen.WorkingArea;
            // Example: a working area starting at 0 with width 1920 and a form 130 wide gives x =
            // 895.
            int x = (area.Width - this.Width) / 2 + area.Left;
            this.Location = new Point(x, area.Top + 50);
            SaveWindowLocation();
        }

        /// <summary>
        /// The offset is applied without clamping, so the window can be moved off screen.
        /// </summary>
        public void MoveBy(int dx, int dy)
        {
            this.Location = new Point(this.Left + dx, this.Top + dy);
            SaveWindowLocation();
        }

        public bool IsTimerVisible()
        {
            return timerVisible;
        }

        /// <summary>
        /// The flag flips on the calling thread, while the window changes run on the UI thread
        /// through Invoke. A hidden window that would be off screen is moved back before being
        /// shown. Visibility itself is not stored: SaveSwitchStates writes only Flash, and
        /// LoadSwitchStates resets timerVisible to true.
        /// </summary>
        public void ToggleTimerVisible()
        {
            timerVisible = !timerVisible;
            this.Invoke(new Action(() =>
            {
                if (timerVisible && !IsWindowOnScreen())
                {
                    EnsureWindowOnScreen();
                }
                this.Visible = timerVisible;
                if (timerVisible)
                {
                    RestoreTopMost();
                }
                UpdateTrayMenuState();
            }));
            SaveSwitchStates();
        }

        /// <summary>
        /// Places the window in the topmost band without moving, resizing or activating it; the
        /// handle check avoids forcing handle creation.
        /// </summary>
        private void RestoreTopMost()
        {
            if (!this.IsHandleCreated)
            {
                return;
            }

            SetWindowPos(this.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }

        public bool IsFlash3Enabled()
        {
            return flash3Enabled;
        }

        public void ToggleFlash3()
        {
            flash3Enabled = !flash3Enabled;
            SaveSwitchStates();
        }

        public bool IsPptAutoEnabled()
        {
            return pptAutoEnabled;
        }

        public void TogglePptAuto()
        {
            pptAutoEnabled = !pptAutoEnabled;
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("PPTAuto", pptAutoEnabled ? 1 : 0);
            key.Close();
            // The slide poll timer runs while any slide feature needs it.
            if (pptAutoEnabled || showSlideInfoEnabled || pureSlideMode)
            {
                pptTimer.Start();
            }
            else
            {
                pptTimer.Stop();
            }
        }

        public bool IsShowSlideInfoEnabled()
        {
            return showSlideInfoEnabled;
        }

        public void ToggleShowSlideInfo()
        {
            showSlideInfoEnabled = !showSlideInfoEnabled;
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("ShowSlideInfo", showSlideInfoEnabled ? 1 : 0);
            key.Close();
            if (pptAutoEnabled || showSlideInfoEnabled || pureSlideMode)
            {
                pptTimer.Start();
            }
            else
            {
                pptTimer.Stop();
            }
        }

        public int GetTotalSeconds()
        {
            return totalSeconds;
        }

        /// <summary>
        /// A missing key or a non-integer value reads as disabled; ToggleSound uses the same rule,
        /// so its first toggle writes 1.
        /// </summary>
        public bool IsSoundEnabled()
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel");
            object val = key?.GetValue("Sound");
            bool enabled = val is int && (int)val == 1;
            key?.Close();
            return enabled;
        }

        public void TestSound()
        {
            PlayEndSound(true);
        }

        public void ToggleSound()
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            object val = key.GetValue("Sound");
            bool enabled = val is int && (int)val == 1;
            key.SetValue("Sound", enabled ? 0 : 1);
            key.Close();
        }

        public int GetFontSize()
        {
            return (int)Math.Round(originalFontSize);
        }

        public string GetDisplayText()
        {
            return lastDisplayText;
        }

        public int GetDisplayForeColor()
        {
            return centerLabel.ForeColor.ToArgb();
        }

        public int GetDisplayBackColor()
        {
            return BackColor.ToArgb();
        }

        public string GetDisplayFontFamily()
        {
            return centerLabel.Font.FontFamily.Name;
        }

        /// <summary>
        /// Converts the label's point size to pixels as points times DPI over 72, using 96 before
        /// the handle exists; 16 pt at 96 DPI gives 21.33, rounded to 21, with 1 as the floor.
        /// </summary>
        public int GetDisplayFontSizePx()
        {
            return Math.Max(1, (int)Math.Round(centerLabel.Font.Size * (IsHandleCreated ? DeviceDpi : 96) / 72.0));
        }

        public int GetDisplayFontStyle()
        {
            return (int)centerLabel.Font.Style;
        }

        public int GetCountdownStyleKind()
        {
            return (int)styleKind;
        }

        public int GetPaddingValue()
        {
            return paddingValue;
        }

        public int GetDisplayWidth()
        {
            return ClientSize.Width;
        }

        public int GetDisplayHeight()
        {
            return ClientSize.Height;
        }

        /// <summary>
        /// The size is clamped to 8..72 and stored twice, as an integer and as a float, before the
        /// form is resized and redrawn.
        /// </summary>
        public void SetFontSize(int size)
        {
            size = Math.Max(8, Math.Min(72, size));
            centerLabel.Font = new Font(centerLabel.Font.FontFamily, size, centerLabel.Font.Style);
            originalFontSize = size;
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("FontSizeSlider", size);
            key.SetValue("FontSize", (float)size);
            key.Close();
            AutoSizeForm();
            RedrawLayered();
        }

        /// <summary>
        /// Opacity uses a 0..250 scale, where 250 is 1.0 and 125 is 0.5; SetOpacity does not clamp,
        /// but PremultiplyAlpha clamps the alpha derived from it.
        /// </summary>
        public int GetOpacityValue()
        {
            return (int)Math.Round(layerOpacity * 250.0);
        }

        public void SetOpacity(int value)
        {
            layerOpacity = value / 250.0;
            RedrawLayered();
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("Opacity", value);
            key.Close();
        }

        private void SaveSwitchStates()
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("Flash", flash3Enabled ? 1 : 0);
            key.Close();
        }

        /// <summary>
        /// A missing key or missing Flash value defaults to enabled.
        /// </summary>
        private void LoadSwitchStates()
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel");
            if (key != null)
            {
                object flash = key.GetValue("Flash");
                flash3Enabled = flash == null || (int)flash == 1;
                key.Close();
            }
            else
            {
                flash3Enabled = true;
            }
            timerVisible = true;
            this.Visible = true;
        }

        public bool IsAllowNegativeEnabled()
        {
            return allowNegative;
        }

        public void ToggleAllowNegative()
        {
            allowNegative = !allowNegative;
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("AllowNegative", allowNegative ? 1 : 0);
            key.Close();
        }

        public bool IsPureSlideModeEnabled()
        {
            return pureSlideMode;
        }

        public string GetLastSlideInfo()
        {
            return lastSlideInfo;
        }

        /// <summary>
        /// Turning pure mode on always starts pptTimer, but turning it off stops the timer only
        /// when the other two slide features are off; slide info is then cleared and the display
        /// redrawn.
        /// </summary>
        public void TogglePureSlideMode()
        {
            pureSlideMode = !pureSlideMode;
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("PureSlideMode", pureSlideMode ? 1 : 0);
            key.Close();
            if (pureSlideMode)
            {
                pptTimer.Start();
            }
            else if (!pptAutoEnabled && !showSlideInfoEnabled)
            {
                pptTimer.Stop();
            }
            ClearSlideInfo();
            UpdateDisplay();
        }

        /// <summary>
        /// A target of "wps" skips PowerPoint and "powerpoint" skips WPS; any other value tries
        /// PowerPoint first and falls back to WPS. GetActiveObject throws when no instance is
        /// registered, and that exception is caught like any failure to run the show.
        /// </summary>
        public void StartSlideShow(string target)
        {
            // 优先 Microsoft PowerPoint，其次 WPS 演示
            if (target != "wps")
            {
                Microsoft.Office.Interop.PowerPoint.Application powerPoint = null;
                try
                {
                    powerPoint = Marshal.GetActiveObject("PowerPoint.Application")
                        as Microsoft.Office.Interop.PowerPoint.Application;
                    if (powerPoint != null)
                    {
                        powerPoint.ActivePresentation.SlideShowSettings.Run();
                        BringSlideShowToFront(powerPoint);
                        return;
                    }
                }
                catch
                {
                }
                finally
                {
                    // The COM reference is released whether the show started or an exception was
                    // caught.
                    ReleaseComObject(powerPoint);
                }
            }

            if (target == "powerpoint")
            {
                return;
            }

            // 依次尝试 WPS 演示的两个 ProgID
            foreach (string progId in new[] { "KWPP.Application", "WPP.Application" })
            {
                object app = null;
                try
                {
                    app = Marshal.GetActiveObject(progId);
                    if (app == null)
                    {
                        continue;
                    }

                    // WPS is driven through dynamic late binding, calling the same
                    // ActivePresentation.SlideShowSettings.Run path without the PowerPoint interop
                    // types.
                    dynamic dynApp = app;
                    dynApp.ActivePresentation.SlideShowSettings.Run();
                    BringSlideShowToFront(app);
                    // The loop stops at the first ProgID whose show starts.
                    break;
                }
                catch
                {
                    // 该 WPS 程序不可用或没有活动演示文稿，继续尝试下一个
                }
                finally
                {
                    ReleaseComObject(app);
                }
            }
        }

        /// <summary>
        /// The show window may appear only after Run returns, so its handle is polled up to 20
        /// times at 50 ms before falling back to FindSlideShowWindow.
        /// </summary>
        private void BringSlideShowToFront(object app)
        {
            IntPtr hwnd = GetSlideShowWindowHandle(app);
            for (int i = 0; i < 20 && hwnd == IntPtr.Zero; i++)
            {
                Thread.Sleep(50);
                hwnd = GetSlideShowWindowHandle(app);
            }
            if (hwnd == IntPtr.Zero)
            {
                hwnd = FindSlideShowWindow();
            }
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // A synthetic Alt press and release before SetForegroundWindow is a common way to get
            // past the system's restriction on changing the foreground window.
            keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
            keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
            ShowWindow(hwnd, SW_RESTORE);
            // IntPtr.Zero as the insert-after handle is HWND_TOP, raising the show window to the
            // top of the z-order.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            // SetForegroundWindow 可能失败，最多重试三次
            for (int i = 0; i < 3 && GetForegroundWindow() != hwnd; i++)
            {
                if (i > 0)
                {
                    Thread.Sleep(150);
                }
                SetForegroundWindow(hwnd);
            }
            if (timerVisible)
            {
                RestoreTopMost();
            }
            ReassertTopMostLater();
        }

        /// <summary>
        /// After 1.2 s the countdown is raised again, so a show window that settled later does not
        /// stay above it; the disposed and handle checks cover a form closed during the wait.
        /// </summary>
        private async void ReassertTopMostLater()
        {
            await System.Threading.Tasks.Task.Delay(1200);
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            if (timerVisible && Visible)
            {
                RestoreTopMost();
            }
        }

        /// <summary>
        /// SlideShowWindows is indexed from 1, so the first window's HWND is read and widened
        /// through Int64. Any COM failure yields IntPtr.Zero, which BringSlideShowToFront treats as
        /// not ready yet, and both intermediate objects are released in the finally block.
        /// </summary>
        private static IntPtr GetSlideShowWindowHandle(object app)
        {
            object windows = null;
            object window = null;
            try
            {
                windows = ((dynamic)app).SlideShowWindows;
                if (windows == null || (int)((dynamic)windows).Count < 1)
                {
                    return IntPtr.Zero;
                }
                window = ((dynamic)windows)[1];
                return new IntPtr(Convert.ToInt64(((dynamic)window).HWND));
            }
            catch
            {
                return IntPtr.Zero;
            }
            finally
            {
                ReleaseComObject(window);
                ReleaseComObject(windows);
            }
        }
    }
}
