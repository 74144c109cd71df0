/*
 * Builds the on-screen countdown and slide-position text and draws it into a window sized to fit
 * the text. There are two drawing paths: a per-pixel-alpha layered window (RedrawLayered) and, in
 * capture mode, ordinary painting clipped to a rounded region (OnPaint). UpdateDisplay composes
 * the text, picks the font size, resizes the form from the rendered text, then redraws.
 * Measurements swap every digit for the font's widest digit, so the window size stays stable as
 * the countdown ticks. Those results are cached per Font reference and per measured text. A custom
 * background image is loaded from a registry path, and a timer steps through its frames when it
 * has several.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace _quateVel
{
    public partial class Form1
    {
        // 轮询 WPS/PP 当前页码。
        private string TryGetWpsSlideInfo(string progId)
        {
            // Every COM reference is kept in a local so the finally block can release each one,
            // including after the early returns.
            object app = null;
            object ssws = null;
            object slideShow = null;
            object view = null;
            object slide = null;
            object pres = null;

            try
            {
                // GetActiveObject throws when no instance is registered under progId, so that case
                // is swallowed and ends in a null result.
                try { app = Marshal.GetActiveObject(progId); }
                catch { }
                if (app == null) return null;

                ssws = ((dynamic)app).SlideShowWindows;
                // A Count below 1 means no show window exists. The window is then taken at index 1
                // because this collection is indexed from 1.
                if (ssws == null || (int)((dynamic)ssws).Count < 1) return null;
                slideShow = ((dynamic)ssws)[1];
                view = ((dynamic)slideShow).View;

                int current = 0;
                try
                {
                    // CurrentShowPosition is tried first. If it throws or gives 0, the slide index
                    // from View.Slide is used instead, and if that also fails the method returns
                    // null.
                    current = (int)((dynamic)view).CurrentShowPosition;
                }
                catch { }

                if (current <= 0)
                {
                    try
                    {
                        slide = ((dynamic)view).Slide;
                        current = (int)((dynamic)slide).SlideIndex;
                    }
                    catch { }
                }

                if (current <= 0) return null;

                // The total is read only while cachedTotalSlides has no value, and later polls
                // reuse it. For example, current 3 with a cached total of 12 gives "3/12".
                if (!cachedTotalSlides.HasValue)
                {
                    pres = ((dynamic)slideShow).Presentation;
                    cachedTotalSlides = (int)((dynamic)pres).Slides.Count;
                }

                return string.Format("{0}/{1}", current, cachedTotalSlides);
            }
            catch (Exception ex)
            {
                // Every failure returns null. Only errors that IsRetryableComError accepts also
                // set comCallRejected.
                if (IsRetryableComError(ex)) comCallRejected = true;
                return null;
            }
            finally
            {
                // Released from the innermost object out to the application. Null locals are
                // skipped inside ReleaseComObject.
                ReleaseComObject(slide);
                ReleaseComObject(view);
                ReleaseComObject(pres);
                ReleaseComObject(slideShow);
                ReleaseComObject(ssws);
                ReleaseComObject(app);
            }
        }

        /// <summary>
        /// Tolerates null and swallows any exception from the release, for example when the object
        /// is not a COM object.
        /// </summary>
        private static void ReleaseComObject(object o)
        {
            if (o == null) return;
            try { Marshal.ReleaseComObject(o); }
            catch { }
        }

        // 刷新显示文本（页数在倒计时下方追加）
        private void UpdateDisplay()
        {
            // Runs first so the font size is final before AutoSizeForm measures the text.
            AdjustHeightForSlideInfo();
            // Pure slide mode shows only the page, for example "P3/12", or "P--" when no slide
            // info is known.
            if (pureSlideMode)
            {
                string slideInfo = !string.IsNullOrEmpty(lastSlideInfo)
                    ? lastSlideInfo
                    : "--";
                centerLabel.Text = "P" + slideInfo;
                lastDisplayText = centerLabel.Text;
                AutoSizeForm();
                RedrawLayered();
                return;
            }

            string text = FormatTime(remainingSeconds);
            // The page goes on a second line only when the option is on and info exists; otherwise
            // the time text is shown alone.
            if (showSlideInfoEnabled && !string.IsNullOrEmpty(lastSlideInfo))
            {
                text += "\nP" + lastSlideInfo;
            }
            centerLabel.Text = text;
            lastDisplayText = text;
            AutoSizeForm();
            RedrawLayered();
        }

        private void AdjustHeightForSlideInfo()
        {
            // The font shrinks by 2 units while a slide line is shown. slideHeightAdjusted makes
            // this a one-time toggle, so repeated calls never shrink it further, and restoring
            // uses originalFontSize rather than adding 2 back.
            bool needSmaller = this.showSlideInfoEnabled && !string.IsNullOrEmpty(this.lastSlideInfo);
            if (needSmaller && !this.slideHeightAdjusted)
            {
                // Assigning a new Font object also misses the reference-keyed caches in
                // GetWidestDigit and GetInkBox, so both get measured again.
                centerLabel.Font = new Font(centerLabel.Font.FontFamily, this.originalFontSize - 2, centerLabel.Font.Style);
                this.slideHeightAdjusted = true;
            }
            else if (!needSmaller && this.slideHeightAdjusted)
            {
                centerLabel.Font = new Font(centerLabel.Font.FontFamily, this.originalFontSize, centerLabel.Font.Style);
                this.slideHeightAdjusted = false;
            }
        }

        private void AutoSizeForm()
        {
            var padding = EffectivePadding();
            // Measuring uses the digit-normalised text, so for example "10:11" is sized as "88:88"
            // when 8 is the widest digit. This keeps the window from jittering as digits change.
            using (Bitmap ink = RenderTextInk(GetMeasureText(centerLabel.Text)))
            {
                // Padding.Horizontal and Vertical add both sides: ink of 120x40 with padding 5
                // gives a client size of 130x50.
                int w = Math.Max(1, ink.Width) + padding.Horizontal;
                int h = Math.Max(1, ink.Height) + padding.Vertical;
                // Assigned only on change, since each resize also triggers a redraw through
                // OnResize.
                if (this.ClientSize.Width != w || this.ClientSize.Height != h)
                    this.ClientSize = new Size(w, h);
            }
            // In capture mode the rounded clip region must follow the new size.
            ApplyCaptureRegion();
        }

        private string GetMeasureText(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            char widest = GetWidestDigit(centerLabel.Font);
            char[] chars = new char[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Only ASCII digits are replaced; colons, letters and newlines are kept so line
                // structure and other glyphs measure as they are.
                chars[i] = ch >= '0' && ch <= '9' ? widest : ch;
            }
            return new string(chars);
        }

        private char GetWidestDigit(Font font)
        {
            // The cache is keyed by Font reference, not by font value.
            if (object.ReferenceEquals(this.measureFontCache, font)) return this.widestDigitCache;
            // The square canvas is at least 16 px and otherwise the font height plus 8. For
            // example, a height of 30.2 gives 31 + 8 = 39.
            int size = Math.Max(16, (int)Math.Ceiling(font.GetHeight()) + 8);
            int maxW = -1;
            // '8' is the result if every glyph leaves no ink. Because the comparison is strict, a
            // tie keeps the lower digit.
            char widest = '8';
            for (char d = '0'; d <= '9'; d++)
            {
                using (Bitmap bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        using (SolidBrush brush = new SolidBrush(Color.White))
                            g.DrawString(d.ToString(), font, brush, 0f, 0f);
                    }
                    // The width of the drawn ink, not the advance width, decides which digit is
                    // widest.
                    Rectangle ink = FindInkBounds(bmp);
                    if (!ink.IsEmpty && ink.Width > maxW) { maxW = ink.Width; widest = d; }
                }
            }
            this.measureFontCache = font;
            this.widestDigitCache = widest;
            return widest;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The layered bitmap is built at client size, so any resize needs a fresh one.
            RedrawLayered();
        }

        private Padding EffectivePadding()
        {
            // The value is clamped to 0..20 and applied to all four sides: 35 becomes 20 and -3
            // becomes 0.
            return new Padding(Math.Max(0, Math.Min(20, this.paddingValue)));
        }

        public void SetPadding(int value)
        {
            this.paddingValue = Math.Max(0, Math.Min(20, value));
            centerLabel.Padding = EffectivePadding();
            AutoSizeForm();
            RedrawLayered();
        }

        private static BackgroundImageMode ClampImageMode(int value)
        {
            // The valid range follows the length of CountdownStyles.ImageModes; anything outside
            // it becomes Fit. A length of 3 accepts 0 to 2.
            if (value < 0 || value >= CountdownStyles.ImageModes.Length)
                return BackgroundImageMode.Fit;
            return (BackgroundImageMode)value;
        }

        public void SetBackgroundImageMode(BackgroundImageMode mode)
        {
            this.backgroundImageMode = mode;
            // Outside the custom image style the mode is only stored, for use the next time that
            // style draws.
            if (this.styleKind == CountdownStyleKind.CustomImage) RedrawLayered();
        }

        public void ApplyStyle(CountdownStyleKind kind)
        {
            this.styleKind = kind;
            // Switching to any other style stops the animation and releases the image and its
            // stream.
            if (kind == CountdownStyleKind.CustomImage) LoadCustomBackground();
            else ClearCustomBackground();
            centerLabel.Padding = EffectivePadding();
            AutoSizeForm();
            RedrawLayered();
        }

        // 自定义背景读取注册表中保存的路径
        private void LoadCustomBackground()
        {
            string path = null;
            try
            {
                // Any registry failure is swallowed and treated as having no saved path.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel"))
                    path = key == null ? null : key.GetValue("CustomBgPath") as string;
            }
            catch { }

            // A missing path, or a file that no longer exists, drops any current background.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                ClearCustomBackground();
                return;
            }
            // The same path, compared without case, with an image already loaded keeps the
            // existing image and its running animation.
            if (this.customBackgroundImage != null
                && string.Equals(path, this.customBackgroundPath, StringComparison.OrdinalIgnoreCase))
                return;

            // The old image is cleared before loading, so if TryLoad fails no background remains.
            ClearCustomBackground();
            Image image;
            MemoryStream stream;
            string error;
            if (!BackgroundImageLoader.TryLoad(path, out image, out stream, out error))
                return;
            this.customBackgroundImage = image;
            // The stream is stored with the image and disposed together with it in
            // ClearCustomBackground.
            this.customBackgroundStream = stream;
            this.customBackgroundPath = path;
            StartBackgroundAnimation();
        }

        private void ClearCustomBackground()
        {
            // The timer stops first. The tick handler also bails out once the image field is null.
            if (this.backgroundTimer != null) this.backgroundTimer.Stop();
            this.backgroundFrameDelays = null;
            this.backgroundFrameIndex = 0;
            // The field is nulled before Dispose, so later readers see null rather than a disposed
            // image.
            Image img = this.customBackgroundImage;
            this.customBackgroundImage = null;
            this.customBackgroundPath = null;
            if (img != null) img.Dispose();
            if (this.customBackgroundStream != null) this.customBackgroundStream.Dispose();
            this.customBackgroundStream = null;
        }

        private void StartBackgroundAnimation()
        {
            int frames = 1;
            // If the time-frame count cannot be read it stays 1. A single frame needs no timer.
            try { frames = this.customBackgroundImage.GetFrameCount(System.Drawing.Imaging.FrameDimension.Time); }
            catch { }
            if (frames <= 1) return;

            this.backgroundFrameDelays = new int[frames];
            try
            {
                System.Drawing.Imaging.PropertyItem item = this.customBackgroundImage.GetPropertyItem(0x5100);
                // Each frame takes one 32-bit entry; frames past the available entries get 10.
                // Each value times 10 is used as a timer interval with a 20 floor: 5 gives 50, 0
                // or 1 give 20, and a missing entry gives 100.
                int available = item.Value.Length / 4;
                for (int i = 0; i < frames; i++)
                {
                    int value = i < available ? BitConverter.ToInt32(item.Value, i * 4) : 10;
                    this.backgroundFrameDelays[i] = Math.Max(20, value * 10);
                }
            }
            catch
            {
                // Without a readable property item every frame gets 100.
                for (int i = 0; i < frames; i++) this.backgroundFrameDelays[i] = 100;
            }
            this.backgroundFrameIndex = 0;
            SelectBackgroundFrame();
            // The interval is set before Start, so frame 0 stays up for its own delay.
            this.backgroundTimer.Interval = this.backgroundFrameDelays[0];
            this.backgroundTimer.Start();
        }

        private void SelectBackgroundFrame()
        {
            try
            {
                if (this.customBackgroundImage != null)
                    this.customBackgroundImage.SelectActiveFrame(
                        System.Drawing.Imaging.FrameDimension.Time, this.backgroundFrameIndex);
            }
            catch { }
        }

        private void BackgroundTimer_Tick(object sender, EventArgs e)
        {
            // With no animation state the timer stops itself.
            if (this.customBackgroundImage == null || this.backgroundFrameDelays == null
                || this.backgroundFrameDelays.Length == 0)
            {
                this.backgroundTimer.Stop();
                return;
            }
            // While hidden or in another style the timer keeps running but the frame does not
            // advance.
            if (!this.Visible || this.styleKind != CountdownStyleKind.CustomImage) return;
            // The index wraps around: with 4 frames, index 3 goes back to 0.
            this.backgroundFrameIndex = (this.backgroundFrameIndex + 1) % this.backgroundFrameDelays.Length;
            SelectBackgroundFrame();
            // The next interval is the delay of the frame just selected, so each frame keeps its
            // own duration.
            this.backgroundTimer.Interval = this.backgroundFrameDelays[this.backgroundFrameIndex];
            RedrawLayered();
        }

        private void ApplyCaptureMode()
        {
            if (!this.IsHandleCreated) return;
            // Capture mode removes the layered extended style and paints normally, clipped by a
            // rounded Region. Otherwise the Region is removed and the layered style restored, and
            // content is pushed by RedrawLayered.
            int ex = GetWindowLong(this.Handle, GWL_EXSTYLE);
            if (this.captureMode)
            {
                if ((ex & WS_EX_LAYERED) != 0) SetWindowLong(this.Handle, GWL_EXSTYLE, ex & ~WS_EX_LAYERED);
                ApplyCaptureRegion();
                this.Invalidate();
            }
            else
            {
                // The Region is set to null before the old one is disposed, so the form never
                // holds a disposed region.
                if (this.Region != null) { Region old = this.Region; this.Region = null; old.Dispose(); }
                if ((ex & WS_EX_LAYERED) == 0) SetWindowLong(this.Handle, GWL_EXSTYLE, ex | WS_EX_LAYERED);
                RedrawLayered();
            }
        }

        private void ApplyCaptureRegion()
        {
            if (!this.captureMode || !this.IsHandleCreated) return;
            // A radius of 0.5 or less counts as square corners, which need no clip region.
            float radius = CountdownStyles.GetRadius(this.styleKind, this.ClientSize);
            Region oldRegion = this.Region;
            if (radius <= 0.5f)
            {
                this.Region = null;
            }
            else
            {
                using (System.Drawing.Drawing2D.GraphicsPath path = CountdownStyles.CreateRoundedPath(
                    new RectangleF(0, 0, this.ClientSize.Width, this.ClientSize.Height), radius))
                    this.Region = new Region(path);
            }
            // The previous region is disposed only after its replacement has been assigned.
            if (oldRegion != null) oldRegion.Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Outside capture mode the window's pixels come from RedrawLayered, so only the base
            // paint runs here.
            if (!this.captureMode) { base.OnPaint(e); return; }
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle bounds = new Rectangle(0, 0, this.ClientSize.Width, this.ClientSize.Height);
            // BackColor fills everything first. The Transparent style skips the style background,
            // so that plain fill is what shows.
            using (SolidBrush clear = new SolidBrush(this.BackColor)) g.FillRectangle(clear, bounds);
            if (this.styleKind != CountdownStyleKind.Transparent) DrawStyleBackground(g, bounds);
            using (Bitmap ink = RenderTextInk())
            {
                // Integer centring: a width of 130 with ink 121 wide gives x = 4.
                int x = (bounds.Width - ink.Width) / 2, y = (bounds.Height - ink.Height) / 2;
                // The glow is drawn before the text so the text sits on top of it.
                if (this.styleKind == CountdownStyleKind.Neon) CountdownStyles.DrawTextGlow(g, ink, x, y);
                // Drawing at the ink's own size with nearest-neighbour copies the pixels one to
                // one.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.DrawImage(ink, x, y, ink.Width, ink.Height);
            }
        }

        private void DrawStyleBackground(Graphics g, Rectangle bounds)
        {
            try
            {
                CountdownStyles.DrawBackground(
                    g,
                    bounds,
                    this.styleKind,
                    this.centerLabel.ForeColor,
                    this.BackColor,
                    this.customBackgroundImage,
                    this.backgroundImageMode);
            }
            catch
            {
                // Any exception from the style drawer falls back to a plain BackColor fill.
                using (SolidBrush brush = new SolidBrush(this.BackColor))
                    g.FillRectangle(brush, bounds);
            }
        }

        private void RedrawLayered()
        {
            // The drawingLayered flag blocks re-entry while a frame is being built. Redraws are
            // skipped when the form is disposed or has no handle.
            if (this.drawingLayered || this.IsDisposed || !this.IsHandleCreated) return;
            // In capture mode the drawing happens in OnPaint, so only an invalidation is needed
            // here.
            if (captureMode) { this.Invalidate(); return; }
            int w = this.ClientSize.Width, h = this.ClientSize.Height;
            // A bitmap cannot be created with a zero dimension, so an empty client area is
            // skipped.
            if (w <= 0 || h <= 0) return;

            this.drawingLayered = true;
            try
            {
                using (Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // 透明背景以 alpha=1 而非 0 覆盖初始化，避免最终 alpha=0 的像素被
                        // Windows 分层窗口视为点击穿透区域。
                        g.Clear((this.styleKind == CountdownStyleKind.Transparent
                            || this.styleKind == CountdownStyleKind.CustomImage)
                            ? Color.FromArgb(1, 0, 0, 0)
                            : Color.Transparent);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                        Rectangle bounds = new Rectangle(0, 0, w, h);
                        // Unlike OnPaint, this path draws the style background for every style,
                        // Transparent included.
                        DrawStyleBackground(g, bounds);

                        using (Bitmap ink = RenderTextInk())
                        {
                            int x = (w - ink.Width) / 2, y = (h - ink.Height) / 2;
                            if (this.styleKind == CountdownStyleKind.Neon)
                                CountdownStyles.DrawTextGlow(g, ink, x, y);

                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            g.DrawImage(ink, x, y, ink.Width, ink.Height);
                        }
                    }

                    // UpdateLayeredWindow 要求颜色预乘 Alpha；GDI+ 32bpp 位图按straight alpha保存。
                    PremultiplyAlpha(bmp, this.layerOpacity);
                    // The premultiplied bitmap, with layerOpacity folded into PremultiplyAlpha,
                    // becomes the window's new content.
                    UpdateLayer(bmp);
                }
            }
            finally
            {
                // The flag is cleared in finally so a failed draw does not block every later
                // redraw.
                this.drawingLayered = false;
            }
        }

        private Bitmap RenderTextInk()
        {
            // Null text is treated as empty, which yields a 1x1 bitmap.
            return RenderTextInk(centerLabel.Text ?? string.Empty);
        }

        // 计算数字墨迹框（左右天然居中）与顶部偏移（视区对齐 + 顶部防裁切）。
        // 只随字体/行数等版式变化而改变，暂停/继续、段替换等文本变化都会复用缓存。
        private void GetInkBox(Font font, string measureText, out int canvasW, out int canvasH,
            out Size boxSize, out int boxTop)
        {
            // A hit needs the same Font reference and equal measured text. Because digits are
            // normalised, countdown ticks keep hitting the cache.
            if (object.ReferenceEquals(this.inkBoxFontCache, font) && this.inkBoxTextCache == measureText)
            {
                canvasW = this.inkBoxCanvasW;
                canvasH = this.inkBoxCanvasH;
                boxSize = this.inkBoxSizeCache;
                boxTop = this.inkBoxTopCache;
                return;
            }
            int maxW = 0, totalH = 0;
            foreach (string line in measureText.Split('\n'))
            {
                // Empty lines are measured as a space, so blank lines still add height.
                Size ts = TextRenderer.MeasureText(line.Length == 0 ? " " : line, font);
                maxW = Math.Max(maxW, ts.Width);
                totalH += ts.Height;
            }

            // An 80 px margin is added on each axis: text measured at 200x60 gets a 280x140 probe
            // canvas.
            canvasW = Math.Max(1, maxW) + 80;
            canvasH = Math.Max(1, totalH) + 80;
            boxSize = new Size(1, 1);
            // These defaults, a 1x1 box at the vertical centre, stay when the probe draws no ink.
            boxTop = (canvasH - 1) / 2;

            // The probe draws the measure text, not the real text, so the box matches the
            // widest-digit layout.
            using (Bitmap probe = DrawCenteredText(measureText, font, canvasW, canvasH))
            {
                Rectangle box = FindInkBounds(probe);
                if (!box.IsEmpty) { boxSize = box.Size; boxTop = box.Y; }
            }

            this.inkBoxFontCache = font;
            this.inkBoxTextCache = measureText;
            this.inkBoxSizeCache = boxSize;
            this.inkBoxTopCache = boxTop;
            this.inkBoxCanvasW = canvasW;
            this.inkBoxCanvasH = canvasH;
        }

        private Bitmap RenderTextInk(string text)
        {
            Font font = centerLabel.Font;
            if (string.IsNullOrEmpty(text)) return new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int canvasW, canvasH, boxTop;
            Size boxSize;
            GetInkBox(font, GetMeasureText(text), out canvasW, out canvasH, out boxSize, out boxTop);
            // The crop is the box plus 1 px on each side, centred horizontally on the canvas. For
            // example, canvas width 280 and box width 150 give cropW 152 at x = 64; boxTop 40
            // gives cropY 39, with the height clamped to the canvas.
            int cropW = Math.Max(1, boxSize.Width) + 2;
            int cropH = Math.Max(1, boxSize.Height) + 2;
            int cropY = Math.Max(0, boxTop - 1);
            Rectangle crop = new Rectangle(
                Math.Max(0, (canvasW - cropW) / 2),
                cropY,
                Math.Min(cropW, canvasW),
                Math.Min(cropH, canvasH - cropY));
            // The real text is drawn on a canvas of the same size with the same centring, so the
            // crop computed from the measure text also fits it. Narrower real digits end up
            // centred inside that crop.
            Bitmap canvas = DrawCenteredText(text, font, canvasW, canvasH);
            // Only the cropped copy survives; the caller owns it and must dispose it.
            Bitmap cropped = canvas.Clone(crop, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            canvas.Dispose();
            return cropped;
        }
        private Bitmap DrawCenteredText(string text, Font font, int w, int h)
        {
            // The caller owns the returned bitmap.
            Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                using (var fmt = new StringFormat())
                {
                    fmt.Alignment = StringAlignment.Center;
                    fmt.LineAlignment = StringAlignment.Center;
                    // NoWrap keeps each line whole. The text is centred on both axes in the full
                    // canvas and drawn in the label's ForeColor.
                    fmt.FormatFlags = StringFormatFlags.NoWrap;

                    using (SolidBrush brush = new SolidBrush(centerLabel.ForeColor))
                    {
                        g.DrawString(text, font, brush, new RectangleF(0, 0, w, h), fmt);
                    }
                }
            }
            return bmp;
        }
    }
}
