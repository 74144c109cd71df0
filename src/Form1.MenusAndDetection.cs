/*
 * Runs the countdown window's context-menu actions, reloads its settings from the per-user
 * quateVel registry key, plays the end sound, and polls for full-screen slide shows, media players
 * and PDF viewers to start and stop the countdown automatically, with a 30-second diagnostic log.
 * Both reset paths read TotalTime and TimeUnit, convert them to seconds, store them in
 * remainingSeconds and totalSeconds, then stop timer1 and clear isCountingDown. PptTimer_Tick
 * calls DetectFullscreenKind on each poll and debounces the result through ConfirmStableFullscreen
 * when smart timing is on. The manualOverride flag, set by user resets, blocks automatic starts.
 * The detection log samples the same detection and window-description helpers once a second.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace _quateVel
{
    public partial class Form1 : Form
    {
        // ==================== 菜单与复位 ====================

        /// <summary>只有多块屏幕时才显示「屏幕」菜单。</summary>
        private void UpdateScreenMenuItemVisibility()
        {
            // The null check turns the call into a no-op when the menu item has not been assigned.
            if (screenMenuItem != null)
            {
                screenMenuItem.Visible = Screen.AllScreens.Length > 1;
            }
        }

        private void ResetMenuItem_Click(object sender, EventArgs e)
        {
            // Setting manualOverride stops PptTimer_Tick from restarting the countdown
            // automatically after the user has reset it.
            manualOverride = true;
            timer1.Stop();
            isCountingDown = false;
            ResetTimeFromRegistry();
        }

        public void ManualReset()
        {
            // Works like the menu reset but skips the explicit stop, because ResetTimeFromRegistry
            // stops timer1 itself.
            manualOverride = true;
            ResetTimeFromRegistry();
        }

        /// <summary>按注册表里的总时长（分钟或秒）重置剩余时间并停止计时。</summary>
        public void ResetTimeFromRegistry()
        {
            // Clearing both flags lets the end alarm and the pre-alert fire again during the next
            // countdown.
            alarmTriggered = false;
            preAlertTriggered = false;
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel");
            // If the key is missing, the times stay unchanged, but the display is still refreshed
            // and the timer is still stopped below.
            if (key != null)
            {
                object totalTime = key.GetValue("TotalTime");
                object timeUnit = key.GetValue("TimeUnit");
                if (totalTime != null && timeUnit != null)
                {
                    int value = 0;
                    // When TryParse fails, value stays 0, so a non-numeric TotalTime resets the
                    // countdown to zero seconds.
                    int.TryParse(totalTime.ToString(), out value);
                    // A TimeUnit of 0 means minutes. Any other value is taken as seconds.
                    if ((int)timeUnit == 0)
                    {
                        // 35791394 minutes is the largest count whose seconds still fit in an int
                        // (35791394 × 60 = 2147483640). Larger counts clamp to int.MaxValue
                        // instead of overflowing. For example, 45 minutes gives 2700 seconds.
                        remainingSeconds = value > 35791394 ? int.MaxValue : value * 60;
                    }
                    else
                    {
                        remainingSeconds = value;
                    }
                    // totalSeconds keeps the starting duration next to the remaining time, so both
                    // begin equal after a reset.
                    totalSeconds = remainingSeconds;
                }
                key.Close();
            }
            UpdateDisplay();
            UpdateSlideToolTip();
            // This method always leaves the countdown stopped. A caller that wants it running must
            // start timer1 afterward, as PptTimer_Tick does.
            timer1.Stop();
            isCountingDown = false;
        }

        /// <summary>把总时长（分钟）写入注册表，再按它重置剩余时间。</summary>
        public void SetTotalTimeMinutes(int minutes)
        {
            // CreateSubKey creates the key if it is missing. TimeUnit 0 marks the value as
            // minutes, so the reset that follows multiplies it by 60.
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\\\quateVel");
            key.SetValue("TotalTime", minutes);
            key.SetValue("TimeUnit", 0);
            key.Close();
            ResetTimeFromRegistry();
        }

        private void TopCenterMenuItem_Click(object sender, EventArgs e)
        {
            MoveToTopCenter();
        }

        private void TopRightMenuItem_Click(object sender, EventArgs e)
        {
            MoveToRightTop();
        }

        private void Form1_MouseUp(object sender, MouseEventArgs e)
        {
            // Only a right button release opens the context menu. e.Location is in client
            // coordinates, which matches Show(this, …).
            if (e.Button == MouseButtons.Right)
            {
                contextMenuStrip1.Show(this, e.Location);
            }
        }

        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // shuttingDown is set first so that StopDetectionLog, called below, does not open
            // Explorer while the form is closing.
            shuttingDown = true;
            // DisplaySettingsChanged is a static event, so the handler is removed or the system
            // would keep a reference to this form.
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            pptTimer?.Stop();
            backgroundTimer?.Stop();
            StopDetectionLog();
            if (trayIcon != null)
            {
                // The tray icon is hidden before it is disposed, which removes it from the
                // notification area.
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
            webServer?.Stop();
            slideToolTip.Dispose();
            ClearCustomBackground();
        }

        /// <summary>打开设置窗口（已打开则置前），并把设置变化即时应用到本窗口。</summary>
        private void SettingsMenuItem_Click(object sender, EventArgs e)
        {
            // Only one settings window is allowed. If a Form2 is already open, it is brought
            // forward and no new handlers are attached.
            foreach (Form form in Application.OpenForms)
            {
                if (form is Form2)
                {
                    form.BringToFront();
                    return;
                }
            }
            // The dialog starts from the label's current font.
            Form2 settings = new Form2 { CurrentLabelFont = centerLabel.Font };
            settings.FontSelected += (s, font) =>
            {
                centerLabel.Font = font;
                originalFontSize = font.Size;
                AutoSizeForm();
                RedrawLayered();
            };
            settings.OpacityChanged += (s, value) =>
            {
                // The dialog's opacity uses the same 250-based scale as the stored Opacity
                // setting. For example, 200 gives 0.8, and 250 gives full opacity.
                layerOpacity = value / 250d;
                RedrawLayered();
            };
            settings.FontSizeChanged += size =>
            {
                originalFontSize = size;
                // A new Font keeps the current family and style and changes only the size.
                centerLabel.Font = new Font(centerLabel.Font.FontFamily, size, centerLabel.Font.Style);
                AutoSizeForm();
                RedrawLayered();
            };
            settings.PaddingValueChanged += SetPadding;
            settings.ColorChanged += (fore, back) =>
            {
                centerLabel.ForeColor = fore;
                this.BackColor = back;
                RedrawLayered();
            };
            settings.CountdownStyleChanged += style =>
            {
                ApplyStyle(style);
            };
            settings.ImageModeChanged += SetBackgroundImageMode;
            // When the dialog closes, every stored setting except the time is re-read, so a
            // running countdown is not reset.
            settings.FormClosed += (s, args) =>
            {
                ApplyConfigFromRegistry(false);
            };
            settings.Show();
        }

        /// <summary>从注册表读取全部设置；applyTime 为 false 时不动当前时间。</summary>
        private void ApplyConfigFromRegistry(bool applyTime = true)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel");
            if (key != null)
            {
                object totalTime = key.GetValue("TotalTime");
                object timeUnit = key.GetValue("TimeUnit");
                object opacity = key.GetValue("Opacity");
                object foreColor = key.GetValue("ForeColor");
                object backColor = key.GetValue("BackColor");
                object fontFamily = key.GetValue("FontFamily");
                object fontSize = key.GetValue("FontSize");
                object fontStyle = key.GetValue("FontStyle");
                object fontSizeSlider = key.GetValue("FontSizeSlider");
                object padding = key.GetValue("Padding");
                object style = key.GetValue("Style");

                // With applyTime false, the current remaining time, totalSeconds and the running
                // state are left as they are.
                if (applyTime && totalTime != null && timeUnit != null)
                {
                    int value = 0;
                    int.TryParse(totalTime.ToString(), out value);
                    if ((int)timeUnit == 0)
                    {
                        // This is the same minute-to-second conversion and overflow clamp as in
                        // ResetTimeFromRegistry.
                        remainingSeconds = value > 35791394 ? int.MaxValue : value * 60;
                    }
                    else
                    {
                        remainingSeconds = value;
                    }
                    totalSeconds = remainingSeconds;
                    alarmTriggered = false;
                    preAlertTriggered = false;
                    UpdateDisplay();
                    timer1.Stop();
                    isCountingDown = false;
                }
                if (opacity != null)
                {
                    // The stored level is clamped to 100–250, giving an opacity between 0.4 and
                    // 1.0. For example, a stored 50 becomes 100, which gives 0.4.
                    int level = Math.Max(100, Math.Min(250, (int)opacity));
                    layerOpacity = level / 250d;
                }
                if (foreColor != null)
                {
                    // Colors are stored as ARGB integers. A missing value falls back to white text
                    // on a black background.
                    centerLabel.ForeColor = Color.FromArgb((int)foreColor);
                }
                else
                {
                    centerLabel.ForeColor = Color.White;
                }
                if (backColor != null)
                {
                    this.BackColor = Color.FromArgb((int)backColor);
                }
                else
                {
                    this.BackColor = Color.Black;
                }
                // The font is built only when family, size and style are all present. Any parse or
                // construction failure is swallowed and leaves the current font in place.
                if (fontFamily != null && fontSize != null && fontStyle != null)
                {
                    try
                    {
                        float size = float.Parse(fontSize.ToString());
                        centerLabel.Font = new Font(fontFamily.ToString(), size, (FontStyle)(int)fontStyle);
                        originalFontSize = size;
                    }
                    catch { }
                }
                if (fontSizeSlider != null)
                {
                    // FontSizeSlider is applied after the stored font, so its size overrides
                    // FontSize while keeping the family and style.
                    int sliderSize = (int)fontSizeSlider;
                    centerLabel.Font = new Font(centerLabel.Font.FontFamily, sliderSize, centerLabel.Font.Style);
                    originalFontSize = sliderSize;
                }
                // Padding is clamped to 0–20 and defaults to 16 when it is missing.
                paddingValue = padding != null ? Math.Max(0, Math.Min(20, (int)padding)) : 16;

                object showInTaskbar = key.GetValue("ShowInTaskbar");
                // Only a stored 1 turns the taskbar option on, and captureMode follows the same
                // value.
                bool inTaskbar = showInTaskbar != null && (int)showInTaskbar == 1;
                captureMode = inTaskbar;
                // ShowInTaskbar is assigned only when it changes, because setting it in WinForms
                // recreates the window handle.
                if (ShowInTaskbar != inTaskbar)
                {
                    ShowInTaskbar = inTaskbar;
                }
                ApplyCaptureMode();

                object pptAuto = key.GetValue("PPTAuto");
                // PPTAuto, ShowSlideInfo and PureSlideMode default to off when missing.
                // SmartPptTiming and ShowToolTip default to on.
                pptAutoEnabled = pptAuto != null && (int)pptAuto == 1;
                object smartTiming = key.GetValue("SmartPptTiming");
                smartPptTiming = smartTiming == null || (int)smartTiming == 1;
                object showSlideInfo = key.GetValue("ShowSlideInfo");
                showSlideInfoEnabled = showSlideInfo != null && (int)showSlideInfo == 1;
                object pureSlide = key.GetValue("PureSlideMode");
                pureSlideMode = pureSlide != null && (int)pureSlide == 1;
                // pptTimer runs only when at least one of the three features that need full-screen
                // detection is enabled. This is the same condition PptTimer_Tick checks on entry.
                if (pptAutoEnabled || showSlideInfoEnabled || pureSlideMode)
                {
                    pptTimer.Start();
                }
                else
                {
                    pptTimer.Stop();
                }

                object negative = key.GetValue("AllowNegative");
                allowNegative = negative != null && (int)negative == 1;
                object preAlert = key.GetValue("PreAlert");
                preAlertEnabled = preAlert != null && (int)preAlert == 1;
                object preAlertSecs = key.GetValue("PreAlertSeconds");
                // The pre-alert lead time is clamped to 1–3600 seconds and defaults to 60.
                preAlertSeconds = preAlertSecs != null ? Math.Max(1, Math.Min(3600, (int)preAlertSecs)) : 60;
                object showToolTip = key.GetValue("ShowToolTip");
                tooltipEnabled = showToolTip == null || (int)showToolTip == 1;

                object portValue = key.GetValue("WebPort");
                // A missing or out-of-range port falls back to 9051.
                int port = portValue != null ? (int)portValue : 9051;
                if (port < 1 || port > 65535)
                {
                    port = 9051;
                }

                object bgMode = key.GetValue("CustomBgMode");
                // A CustomBgMode that is missing or not an int defaults to 2 before it is passed
                // through ClampImageMode.
                backgroundImageMode = ClampImageMode(bgMode is int mode ? mode : 2);
                key.Close();

                // The web server is restarted only when the configured port differs from the one
                // in use.
                if (port != webPort)
                {
                    RestartWebServer(port);
                }

                // A style index outside CountdownStyles.All falls back to the first style.
                int styleIndex = style != null ? (int)style : 0;
                if (styleIndex < 0 || styleIndex >= CountdownStyles.All.Length)
                {
                    styleIndex = 0;
                }
                ApplyStyle((CountdownStyleKind)styleIndex);
                UpdateDisplay();
                UpdateSlideToolTip();
                return;
            }
            // With no registry key, only the colors, padding and style are reset to defaults. The
            // time and feature flags stay as they are.
            centerLabel.ForeColor = Color.White;
            this.BackColor = Color.Black;
            paddingValue = 16;
            ApplyStyle(CountdownStyleKind.Default);
            UpdateSlideToolTip();
        }

        /// <summary>播放结束提示音；force 为 true 时忽略「声音」开关。只接受 src 目录下的 mp3 文件名。</summary>
        private void PlayEndSound(bool force = false)
        {
            // Unless force is set, the sound plays only when the registry value Sound is the int
            // 1. A missing key counts as off.
            if (!force)
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel");
                bool enabled = key != null && key.GetValue("Sound") is int sound && sound == 1;
                key?.Close();
                if (!enabled)
                {
                    return;
                }
            }
            try
            {
                string fileName = "微波炉.mp3";
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel");
                string customFile = key?.GetValue("SoundFile") as string;
                key?.Close();
                // A custom file is used only when it is a bare name with no path separators or
                // colon and ends in .mp3. This keeps the path inside the src folder.
                if (!string.IsNullOrEmpty(customFile)
                    && customFile.IndexOfAny(new[] { '\\', '/', ':' }) < 0
                    && customFile.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    fileName = customFile;
                }
                string path = Path.Combine(Application.StartupPath, "src", fileName);
                // A missing custom file falls back to the default file. If that is also missing,
                // nothing plays.
                if (!File.Exists(path))
                {
                    path = Path.Combine(Application.StartupPath, "src", "微波炉.mp3");
                }
                if (File.Exists(path))
                {
                    // Any previous player is stopped and closed before it is replaced, so sounds
                    // do not overlap.
                    if (endSoundPlayer != null)
                    {
                        endSoundPlayer.Stop();
                        endSoundPlayer.Close();
                    }
                    endSoundPlayer = new System.Windows.Media.MediaPlayer();
                    // The player closes itself when playback ends, which releases the file.
                    endSoundPlayer.MediaEnded += (s_, e_) => endSoundPlayer.Close();
                    endSoundPlayer.Open(new Uri(path, UriKind.Absolute));
                    endSoundPlayer.Play();
                }
            }
            catch { }
        }

        // ==================== 全屏检测 ====================

        // 进程名与 Process.ProcessName 一致（不带 .exe）
        static readonly string[] SlideReadableProcs = { "powerpnt", "wpp", "wps" };
        /// <summary>
        /// A full-screen window from this list or MediaPlayerProcs counts as Playing. Only
        /// SlideReadableProcs windows give SlideShow, which is the kind whose page numbers are
        /// read.
        /// </summary>
        static readonly string[] OtherPlaybackProcs = { "soffice", "soffice.bin" };
        static readonly string[] MediaPlayerProcs = { "wmplayer", "vlc", "PotPlayerMini64", "PotPlayerMini", "mpc-hc64", "mpc-hc" };
        /// <summary>
        /// Windows from these PDF viewers count only when their title contains ".pdf".
        /// </summary>
        static readonly string[] PdfViewerProcs = { "AcroRd32", "Acrobat", "FoxitPDFReader", "FoxitReader", "SumatraPDF" };
        static readonly string[] presentationExtensions = { ".ppt", ".pptx", ".pps", ".ppsx", ".pot", ".potx", ".dps", ".dpt", ".odp" };

        /// <summary>轮询前台全屏窗口：自动开始/停止计时，并读取放映页数。</summary>
        private void PptTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsDisposed)
            {
                return;
            }
            // The tick does nothing when none of the three detection features is enabled.
            if (!pptAutoEnabled && !showSlideInfoEnabled && !pureSlideMode)
            {
                return;
            }
            IntPtr hwnd;
            FullscreenKind kind = DetectFullscreenKind(out hwnd);
            bool isFullscreen = kind != FullscreenKind.None;
            // Smart timing takes effect only when automatic timing is also enabled.
            bool smart = pptAutoEnabled && smartPptTiming;
            // While a change in the full-screen state is not yet confirmed, nothing is started,
            // stopped or cleared, and polling stays at 500 ms.
            if (smart && !ConfirmStableFullscreen(isFullscreen))
            {
                pptTimer.Interval = 500;
                return;
            }
            if (isFullscreen)
            {
                // When TrackSmartDocument returns true and the user has not overridden, the
                // countdown restarts from the full stored duration and begins running.
                if (smart && TrackSmartDocument(kind, hwnd) && !manualOverride)
                {
                    ResetTimeFromRegistry();
                    isCountingDown = true;
                    timer1.Start();
                }
                // This is the plain automatic start. It resumes only when the countdown is not
                // already running and time remains, and a manual reset blocks it.
                if (pptAutoEnabled && !manualOverride && !isCountingDown && remainingSeconds > 0)
                {
                    isCountingDown = true;
                    timer1.Start();
                }
                // On entering full screen, the cached slide total and COM sampling state are
                // cleared so the new show is read fresh.
                if (!pptWasFullscreen)
                {
                    cachedTotalSlides = null;
                    ResetComSampleState();
                }
                if (kind == FullscreenKind.SlideShow)
                {
                    string pageInfo = null;
                    bool lockTaken = false;
                    try
                    {
                        // TryEnter does not wait. If previewExportLock is held elsewhere, the page
                        // read is skipped this tick and pageInfo stays null, so the UI thread does
                        // not block.
                        lockTaken = System.Threading.Monitor.TryEnter(previewExportLock);
                        if (lockTaken)
                        {
                            pageInfo = ReadPageInfoThrottled(hwnd);
                        }
                    }
                    finally
                    {
                        // The lock is released only if this tick acquired it.
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(previewExportLock);
                        }
                    }
                    if (pageInfo != null)
                    {
                        // Each successful read is timestamped for the 2-second grace period below.
                        lastPageInfoTime = DateTime.UtcNow;
                        int slash = pageInfo.IndexOf('/');
                        int index;
                        // Page text has the form "current/total". For example, "3/12" sets
                        // lastSlideIndex to 3. Text with no digit before the slash leaves the
                        // index unchanged.
                        if (slash > 0 && int.TryParse(pageInfo.Substring(0, slash), out index))
                        {
                            lastSlideIndex = index;
                        }
                    }
                    // The tooltip and display are refreshed only when the page text actually
                    // changes.
                    if (pageInfo != null && pageInfo != lastSlideInfo)
                    {
                        lastSlideInfo = pageInfo;
                        UpdateSlideToolTip();
                        UpdateDisplay();
                    }
                    else if (pageInfo == null && !string.IsNullOrEmpty(lastSlideInfo))
                    {
                        // 读不到页数超过 2 秒才清除，避免闪烁
                        if ((DateTime.UtcNow - lastPageInfoTime).TotalSeconds >= 2d)
                        {
                            ClearSlideInfo();
                            UpdateDisplay();
                        }
                    }
                }
                else if (lastSlideInfo != null)
                {
                    // A Playing window has no page numbers, so any leftover slide text is cleared.
                    ClearSlideInfo();
                    UpdateDisplay();
                }
                pptWasFullscreen = true;
                // Polling stays fast while a full-screen window is present.
                pptTimer.Interval = 500;
                return;
            }
            if (pptWasFullscreen)
            {
                // On leaving full screen, cached slide data is cleared. Plain automatic timing
                // stops and resets immediately, while smart timing keeps counting.
                pptWasFullscreen = false;
                cachedTotalSlides = null;
                ResetComSampleState();
                if (pptAutoEnabled && !smart)
                {
                    StopAndResetTimer();
                }
            }
            // In smart mode, the countdown resets only once the tracked document's process has
            // exited. After a manual reset, the tracking is still dropped but the timer is left
            // alone.
            if (smart && smartDocKey != null && smartDocProcessId != 0 && !IsProcessAlive(smartDocProcessId))
            {
                smartDocKey = null;
                smartDocProcessId = 0;
                if (!manualOverride)
                {
                    StopAndResetTimer();
                }
            }
            if (lastSlideInfo != null)
            {
                ClearSlideInfo();
                UpdateDisplay();
            }
            // Polling slows to 2 seconds while nothing is full screen, and returns to 500 ms as
            // soon as a window is detected.
            pptTimer.Interval = 2000;
        }

        /// <summary>先看前台窗口，再枚举所有窗口，找出放映/播放/PDF 的全屏窗口。</summary>
        private FullscreenKind DetectFullscreenKind(out IntPtr fullscreenHwnd)
        {
            fullscreenHwnd = IntPtr.Zero;
            // The fast path checks only the foreground window.
            IntPtr foreground = GetForegroundWindow();
            if (foreground != IntPtr.Zero)
            {
                uint foregroundPid;
                GetWindowThreadProcessId(foreground, out foregroundPid);
                string processName = null;
                try
                {
                    // The process may already have exited. processName then stays null and the
                    // fast path is skipped.
                    using (Process process = Process.GetProcessById((int)foregroundPid))
                    {
                        processName = process.ProcessName;
                    }
                }
                catch { }
                if (processName != null && IsWindowVisible(foreground) && IsWindowFullscreen(foreground))
                {
                    // The order gives slide programs priority over media players and PDF viewers
                    // for the same window.
                    if (MatchesAny(processName, SlideReadableProcs))
                    {
                        fullscreenHwnd = foreground;
                        return FullscreenKind.SlideShow;
                    }
                    if (MatchesAny(processName, OtherPlaybackProcs) || MatchesAny(processName, MediaPlayerProcs))
                    {
                        fullscreenHwnd = foreground;
                        return FullscreenKind.Playing;
                    }
                    if (MatchesAny(processName, PdfViewerProcs) && IsWindowTitlePdf(foreground))
                    {
                        fullscreenHwnd = foreground;
                        return FullscreenKind.Playing;
                    }
                }
            }

            // As a fallback, all top-level windows are scanned, which catches a full-screen window
            // that does not have focus.
            HashSet<uint> slidePids = new HashSet<uint>();
            HashSet<uint> otherPids = new HashSet<uint>();
            HashSet<uint> pdfPids = new HashSet<uint>();
            foreach (string name in SlideReadableProcs)
            {
                CollectPids(name, slidePids);
            }
            foreach (string name in OtherPlaybackProcs)
            {
                CollectPids(name, otherPids);
            }
            foreach (string name in MediaPlayerProcs)
            {
                CollectPids(name, otherPids);
            }
            foreach (string name in PdfViewerProcs)
            {
                CollectPids(name, pdfPids);
            }
            // If no candidate process is running, the scan returns None without enumerating any
            // windows.
            if (slidePids.Count == 0 && otherPids.Count == 0 && pdfPids.Count == 0)
            {
                return FullscreenKind.None;
            }

            FullscreenKind found = FullscreenKind.None;
            IntPtr foundHwnd = IntPtr.Zero;
            // The callback writes to the captured found and foundHwnd. Returning false ends the
            // enumeration early.
            EnumWindows(new EnumWindowsProc((hWnd, lParam) =>
            {
                uint windowPid;
                GetWindowThreadProcessId(hWnd, out windowPid);
                // Windows that are invisible or do not cover their monitor are skipped.
                if (!IsWindowCoveringMonitor(hWnd) || !IsWindowVisible(hWnd))
                {
                    return true;
                }
                // 放映窗口优先，找到即停止枚举
                if (slidePids.Contains(windowPid))
                {
                    found = FullscreenKind.SlideShow;
                    foundHwnd = hWnd;
                    return false;
                }
                // The first Playing match is kept, but a slide window found later still replaces
                // it.
                if (found == FullscreenKind.None)
                {
                    if (otherPids.Contains(windowPid))
                    {
                        found = FullscreenKind.Playing;
                        foundHwnd = hWnd;
                    }
                    else if (pdfPids.Contains(windowPid) && IsWindowTitlePdf(hWnd))
                    {
                        found = FullscreenKind.Playing;
                        foundHwnd = hWnd;
                    }
                }
                return true;
            }), IntPtr.Zero);
            fullscreenHwnd = foundHwnd;
            return found;
        }

        private static bool IsWindowFullscreen(IntPtr hWnd)
        {
            return IsWindowCoveringMonitor(hWnd);
        }

        /// <summary>窗口是否盖住所在显示器（允许 5 像素误差）。</summary>
        private static bool IsWindowCoveringMonitor(IntPtr hWnd)
        {
            // MONITOR_DEFAULTTONEAREST always gives a monitor to compare against, even for a
            // window outside every screen.
            IntPtr monitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero)
            {
                return false;
            }
            MONITORINFO info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(monitor, ref info))
            {
                return false;
            }
            RECT rect;
            GetWindowRect(hWnd, out rect);
            // Each edge may fall 5 pixels short, and the window may be larger than the monitor.
            // For a (0,0,1920,1080) monitor, (-8,-8,1928,1088) passes, while (0,0,1920,1040) fails
            // because 1040 is less than 1075.
            return rect.Left <= info.rcMonitor.Left + 5
                && rect.Top <= info.rcMonitor.Top + 5
                && rect.Right >= info.rcMonitor.Right - 5
                && rect.Bottom >= info.rcMonitor.Bottom - 5;
        }

        private static bool IsWindowTitlePdf(IntPtr hWnd)
        {
            StringBuilder title = new StringBuilder(512);
            // An empty title or a failed read returns 0, so the window does not count as a PDF.
            return GetWindowText(hWnd, title, title.Capacity) > 0
                && title.ToString().IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool MatchesAny(string procName, string[] names)
        {
            foreach (string name in names)
            {
                // The comparison ignores case, so "POWERPNT" matches "powerpnt".
                if (procName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static void CollectPids(string procName, HashSet<uint> set)
        {
            try
            {
                // A lookup failure is ignored and leaves the set as it was.
                foreach (Process process in Process.GetProcessesByName(procName))
                {
                    set.Add((uint)process.Id);
                }
            }
            catch { }
        }

        private void StopAndResetTimer()
        {
            // Unlike the menu reset, this does not set manualOverride, so automatic starting
            // remains possible.
            timer1.Stop();
            isCountingDown = false;
            ResetTimeFromRegistry();
        }

        /// <summary>全屏状态连续两次不一致才认定改变，防止切换瞬间误判。</summary>
        private bool ConfirmStableFullscreen(bool isFullscreen)
        {
            if (!settledFullscreen.HasValue)
            {
                // The first reading is accepted as the settled state.
                settledFullscreen = isFullscreen;
                return true;
            }
            if (settledFullscreen.Value == isFullscreen)
            {
                // A matching reading resets the counter, so mismatches that are not consecutive
                // never add up.
                fullscreenMismatchCount = 0;
                return true;
            }
            fullscreenMismatchCount++;
            // For example, if the settled state is false and full screen appears, the first tick
            // counts 1 and returns false. The second counts 2, flips the state to true and returns
            // true, about one second at the 500 ms interval.
            if (fullscreenMismatchCount < 2)
            {
                return false;
            }
            settledFullscreen = isFullscreen;
            fullscreenMismatchCount = 0;
            return true;
        }

        // ==================== 检测日志 ====================

        /// <summary>开始记录 30 秒检测日志，写到程序目录的「检测日志.txt」。</summary>
        public bool StartDetectionLog()
        {
            if (detectLogTimer != null)
            {
                // A log that is already running is not restarted, and false is returned.
                return false;
            }
            string path = Path.Combine(Application.StartupPath, "检测日志.txt");
            try
            {
                // The file is overwritten each time and written as UTF-8. If it cannot be opened,
                // no timer starts.
                detectLogWriter = new StreamWriter(path, false, Encoding.UTF8);
            }
            catch
            {
                detectLogWriter = null;
                return false;
            }
            detectLogTicks = 0;
            // The header and a first sample are written immediately, then one sample follows each
            // second.
            WriteDetectionHeader();
            WriteDetectionSample();
            detectLogTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            detectLogTimer.Tick += DetectLogTimer_Tick;
            detectLogTimer.Start();
            return true;
        }

        private void DetectLogTimer_Tick(object sender, EventArgs e)
        {
            WriteDetectionSample();
            detectLogTicks++;
            // Stopping after 30 ticks gives 31 samples in total, counting the first one written at
            // start.
            if (detectLogTicks >= 30)
            {
                StopDetectionLog();
            }
        }

        /// <summary>结束记录；正常结束时在资源管理器中选中日志文件。</summary>
        public void StopDetectionLog()
        {
            // wasRunning is captured before the timer is cleared, to tell a real stop from a call
            // when no log was running.
            bool wasRunning = detectLogTimer != null;
            if (detectLogTimer != null)
            {
                detectLogTimer.Stop();
                detectLogTimer.Dispose();
                detectLogTimer = null;
            }
            if (detectLogWriter != null)
            {
                try
                {
                    // A failure while writing the trailer or closing is ignored, and the writer is
                    // dropped either way.
                    detectLogWriter.WriteLine("=== 记录结束 " + DateTime.Now.ToString("HH:mm:ss") + " ===");
                    detectLogWriter.Dispose();
                }
                catch { }
                detectLogWriter = null;
            }
            // Explorer opens with the file selected only when a log was running and the form is
            // not closing. If launching Explorer fails, a tray balloon shows the path instead.
            if (wasRunning && !shuttingDown)
            {
                string path = Path.Combine(Application.StartupPath, "检测日志.txt");
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                }
                catch
                {
                    try
                    {
                        trayIcon?.ShowBalloonTip(4000, "801倒计时", "检测日志已保存到 " + path, ToolTipIcon.Info);
                    }
                    catch { }
                }
            }
            UpdateTrayMenuState();
        }

        private static string ReadVersionText()
        {
            try
            {
                // The trimmed contents of version.txt take precedence. Otherwise, or on any read
                // error, the assembly version is used.
                string path = Path.Combine(Application.StartupPath, "version.txt");
                if (File.Exists(path))
                {
                    return File.ReadAllText(path).Trim();
                }
            }
            catch { }
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void WriteDetectionHeader()
        {
            try
            {
                detectLogWriter.WriteLine("=== 801倒计时 检测日志 ===");
                detectLogWriter.WriteLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                detectLogWriter.WriteLine("程序版本：" + ReadVersionText());
                detectLogWriter.WriteLine("系统：" + Environment.OSVersion.VersionString
                    + "  " + (Environment.Is64BitOperatingSystem ? "64位系统" : "32位系统")
                    + "  进程：" + (Environment.Is64BitProcess ? "64位" : "32位")
                    + "  运行时：" + Environment.Version);

                string dpiAwareness = "未知";
                try
                {
                    // 0 and 1 map to unaware and system-aware. Every other result, including an
                    // invalid one, is reported as per-monitor.
                    switch (GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()))
                    {
                        case 0:
                            dpiAwareness = "不感知DPI";
                            break;
                        case 1:
                            dpiAwareness = "系统DPI感知";
                            break;
                        default:
                            dpiAwareness = "每显示器DPI感知";
                            break;
                    }
                }
                catch { }
                detectLogWriter.WriteLine("DPI感知：" + dpiAwareness);

                // Each switch is written as 1 or 0.
                detectLogWriter.WriteLine(
                    "开关：全屏自动计时=" + (pptAutoEnabled ? 1 : 0)
                    + " 显示页数=" + (showSlideInfoEnabled ? 1 : 0)
                    + " 智能计时=" + (smartPptTiming ? 1 : 0)
                    + " 纯页数模式=" + (pureSlideMode ? 1 : 0)
                    + " 手动优先=" + (manualOverride ? 1 : 0));
                detectLogWriter.WriteLine("虚拟屏幕：" + SystemInformation.VirtualScreen.ToString());

                foreach (Screen screen in Screen.AllScreens)
                {
                    string dpiText = "";
                    try
                    {
                        // The monitor is looked up from the screen's top-left corner. Type 0 asks
                        // for the effective DPI, and only a zero (success) result is written. Any
                        // failure leaves the DPI text empty.
                        IntPtr monitor = MonitorFromPoint(new POINT { X = screen.Bounds.Left, Y = screen.Bounds.Top }, MONITOR_DEFAULTTONEAREST);
                        if (GetDpiForMonitor(monitor, 0, out uint dpiX, out uint dpiY) == 0)
                        {
                            dpiText = " dpi=" + dpiX.ToString();
                        }
                    }
                    catch { }
                    detectLogWriter.WriteLine("屏幕：" + screen.DeviceName
                        + " bounds=" + screen.Bounds.ToString()
                        + " work=" + screen.WorkingArea.ToString()
                        + " primary=" + screen.Primary.ToString()
                        + dpiText);
                }
                detectLogWriter.WriteLine();
            }
            catch { }
        }

        private void WriteDetectionSample()
        {
            StreamWriter writer = detectLogWriter;
            if (writer == null)
            {
                // With no open log, the sample is skipped.
                return;
            }
            try
            {
                writer.WriteLine("--- " + DateTime.Now.ToString("HH:mm:ss.fff") + " ---");
                writer.WriteLine("状态：运行中=" + isCountingDown.ToString()
                    + " 手动优先=" + manualOverride.ToString()
                    + " 剩余=" + remainingSeconds.ToString()
                    + " 页数=" + (lastSlideInfo ?? "-"));
                IntPtr foreground = GetForegroundWindow();
                if (foreground != IntPtr.Zero)
                {
                    writer.WriteLine("前台：" + DescribeWindow(foreground));
                }
                // Only slide-program processes are listed here, not media players or PDF viewers.
                foreach (string name in new[] { "powerpnt", "wpp", "wps", "soffice" })
                {
                    WriteProcessWindows(writer, name);
                }
                IntPtr hwnd;
                // This is the same detection PptTimer_Tick uses, so the log shows what the polling
                // would decide.
                FullscreenKind kind = DetectFullscreenKind(out hwnd);
                writer.WriteLine("检测结果：" + kind.ToString() + (hwnd != IntPtr.Zero ? " hwnd=0x" + hwnd.ToString("X") : ""));
                // Each COM probe runs only when its program's process exists.
                if (ProcessExists("powerpnt"))
                {
                    writer.WriteLine("PowerPoint COM：" + ProbePowerPointCom());
                }
                if (ProcessExists("wpp") || ProcessExists("wps"))
                {
                    writer.WriteLine("WPS COM：" + ProbeWpsCom());
                }
                // Flushing after every sample keeps everything written so far in the file even if
                // logging never reaches StopDetectionLog.
                writer.Flush();
            }
            catch { }
        }

        /// <summary>窗口的进程、类名、标题、位置、所在显示器与全屏判断，一行文字。</summary>
        private static string DescribeWindow(IntPtr hwnd)
        {
            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            string processName = "";
            // If the process cannot be opened, the process name stays empty.
            try
            {
                using (Process process = Process.GetProcessById((int)pid))
                {
                    processName = process.ProcessName;
                }
            }
            catch { }
            StringBuilder className = new StringBuilder(256);
            GetClassName(hwnd, className, className.Capacity);
            StringBuilder title = new StringBuilder(512);
            GetWindowText(hwnd, title, title.Capacity);
            RECT rect;
            GetWindowRect(hwnd, out rect);

            string monitorText = "显示器=?";
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                MONITORINFO info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (GetMonitorInfo(monitor, ref info))
                {
                    monitorText = "显示器=(" + info.rcMonitor.Left + "," + info.rcMonitor.Top + ","
                        + info.rcMonitor.Right + "," + info.rcMonitor.Bottom + ")";
                }
            }

            // The full-screen flag uses the same monitor-coverage test as detection.
            return "hwnd=0x" + hwnd.ToString("X")
                + " pid=" + pid
                + " 进程=" + processName
                + " 类名=" + className
                + " 标题=\"" + title
                + "\" 可见=" + IsWindowVisible(hwnd)
                + " rect=(" + rect.Left + "," + rect.Top + "," + rect.Right + "," + rect.Bottom + ") "
                + monitorText
                + " 判全屏=" + IsWindowFullscreen(hwnd);
        }

        private void WriteProcessWindows(TextWriter writer, string procName)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(procName);
            }
            catch
            {
                return;
            }
            foreach (Process process in processes)
            {
                // The id and title are read before the Process object is disposed. The id is then
                // used to filter windows.
                int pid = process.Id;
                string mainTitle = "";
                try
                {
                    mainTitle = process.MainWindowTitle;
                }
                catch { }
                process.Dispose();
                writer.WriteLine("进程 " + procName + " pid=" + pid + " 主窗口标题=\"" + mainTitle + "\"");
                // All top-level windows are scanned for each process, and only those whose owning
                // pid matches are written.
                EnumWindows(new EnumWindowsProc((window, lParam) =>
                {
                    uint windowPid;
                    GetWindowThreadProcessId(window, out windowPid);
                    if ((int)windowPid == pid)
                    {
                        writer.WriteLine("  " + DescribeWindow(window));
                    }
                    return true;
                }), IntPtr.Zero);
            }
        }

        private static bool ProcessExists(string name)
        {
            try
            {
                // Any lookup failure counts as the process not existing.
                return Process.GetProcessesByName(name).Length != 0;
            }
            catch
            {
                return false;
            }
        }

        private static string DescribeComError(Exception ex)
        {
            // The HResult is written as eight unsigned hex digits. For example, -1 prints as
            // FFFFFFFF.
            return ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message;
        }
    }
}
