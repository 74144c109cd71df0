/*
 * Keeps a borderless, always-on-top countdown window: the constructor reads the control port,
 * reserves the URL and firewall rule through netsh, wires mouse, menu and timer events, starts the
 * web control server and the re-topmost timer, and adds a tray icon. Timer1_Tick is the only place
 * the count moves; it also fires the pre-alert and the zero alarm once each. isCountingDown,
 * timerVisible and the alarm latches are shared by the double-click handler, the tray menu and the
 * tick. Dragging writes the position to the current user's registry, Form1_Load reads it back, and
 * every restore path ends in EnsureWindowOnScreen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Linq;
using QRCoder;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;

namespace _quateVel
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Drops by one per timer1 tick and goes below zero only while allowNegative is set; the
        /// default 800 shows as 13:20 (800 / 60 = 13, 800 % 60 = 20).
        /// </summary>
        private int remainingSeconds = 800;
        private int totalSeconds = 800;
        /// <summary>
        /// Kept in step with timer1: double-click, the tray pause item, the tray reset item and the
        /// stop at zero change both together.
        /// </summary>
        private bool isCountingDown = false;
        /// <summary>
        /// Gates the 30-second topmost re-raise and the move back on screen after a display change;
        /// the tray show item's text follows it.
        /// </summary>
        private bool timerVisible = true;
        private string lastDisplayText = "";
        /// <summary>
        /// Holds the negated click point inside the form, so adding it to the cursor's screen
        /// position gives the new top-left corner.
        /// </summary>
        private Point mouseOffset;
        private bool isMouseDown;
        private WebControlServer webServer;
        private int webPort = 9051;
        private bool flash3Enabled = false;
        private System.Windows.Media.MediaPlayer endSoundPlayer;
        private System.Windows.Forms.Timer pptTimer;
        private System.Windows.Forms.Timer topMostTimer;
        private bool pptAutoEnabled = false;

        private bool smartPptTiming = false;
        private string smartDocKey;
        private int smartDocProcessId;             // 当前绑定的 PPT 进程 ID
        private bool manualOverride = false;       // 双击暂停后锁定，屏蔽挂钟覆盖
        /// <summary>
        /// Cleared, together with fullscreenMismatchCount, whenever display settings change.
        /// </summary>
        private bool? settledFullscreen;
        private int fullscreenMismatchCount;
        private bool showSlideInfoEnabled = false;
        private bool pptWasFullscreen = false;
        private string lastSlideInfo = null;
        private static int previewExportActive = 0;

        private DateTime lastPageSampleTime = DateTime.MinValue;
        private volatile int lastSlideIndex = 0;
        private int? cachedTotalSlides = null;
        private int pageFailCount = 0;              // 连续采样失败计数
        private bool comCallRejected = false;
        private DateTime pageBackoffUntil = DateTime.MinValue;
        private DateTime lastPageInfoTime = DateTime.MinValue;
        private int nameFailCount = 0;              // 名称连续采样失败计数
        private DateTime nameBackoffUntil = DateTime.MinValue; // 名称采样退避
        private DateTime lastNameSampleTime = DateTime.MinValue;
        private string cachedPresentationName = null;
        private bool pptStrongUnreliable = false;
        private bool slideHeightAdjusted = false;
        private bool allowNegative = false;
        /// <summary>
        /// One-shot latch so the zero sound and flash happen on a single tick, not on every tick
        /// after zero.
        /// </summary>
        private bool alarmTriggered = false;
        private bool pureSlideMode = false;
        private bool preAlertEnabled = false;
        private int preAlertSeconds = 60;
        /// <summary>
        /// One-shot latch for the pre-alert, set on the tick that crosses preAlertSeconds.
        /// </summary>
        private bool preAlertTriggered = false;
        private float originalFontSize = 16f;
        private ToolStripMenuItem screenMenuItem;
        private ToolStripMenuItem opacityMenuItem;
        private ToolStripMenuItem fontSizeMenuItem;
        private CountdownStyleKind styleKind;
        private Image customBackgroundImage;
        private MemoryStream customBackgroundStream;
        private string customBackgroundPath;
        private int[] backgroundFrameDelays;
        private int backgroundFrameIndex;
        private System.Windows.Forms.Timer backgroundTimer;
        private System.Windows.Forms.Timer detectLogTimer;
        private StreamWriter detectLogWriter;
        private int detectLogTicks;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem trayShowItem;
        private ToolStripMenuItem trayPauseItem;
        private ToolStripMenuItem trayLogItem;
        private bool shuttingDown;
        private bool loaded;

        // 背景图排布模式
        private BackgroundImageMode backgroundImageMode = BackgroundImageMode.Fit;

        // 截屏模式：关闭分层窗口样式
        private bool captureMode = false;
        private bool drawingLayered;
        /// <summary>
        /// Set by MouseEnter and MouseLeave; Timer1_Tick refreshes the slide tooltip only while it
        /// is true.
        /// </summary>
        private bool mouseInsideWindow;

        private double layerOpacity = 1d;
        private int paddingValue = 16;
        private bool tooltipEnabled = true;
        /// <summary>
        /// ShowAlways lets the tooltip appear while the overlay is not the active window, which is
        /// usual for a topmost overlay over another program.
        /// </summary>
        private readonly ToolTip slideToolTip = new ToolTip() { InitialDelay = 300, AutoPopDelay = 10000, ReshowDelay = 100, ShowAlways = true };
        private char widestDigitCache = '8';

        private Font measureFontCache;
        private Font inkBoxFontCache;
        private string inkBoxTextCache;
        private Size inkBoxSizeCache;
        private int inkBoxTopCache;
        private int inkBoxCanvasW;
        private int inkBoxCanvasH;

        private System.ComponentModel.IContainer components;
        private Label centerLabel;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem resetMenuItem;
        private ToolStripMenuItem topCenterMenuItem;
        private ToolStripMenuItem topRightMenuItem;
        private ToolStripMenuItem settingsMenuItem;
        private ToolStripMenuItem closeMenuItem;
        private System.Windows.Forms.Timer timer1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator4;

        const uint KEYEVENTF_KEYUP = 0x0002;
        const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        const int SW_RESTORE = 9;

        // ==================== Win32 API ====================
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder className, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        const uint OBJID_NATIVEOM = 0xFFFFFFF0;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOACTIVATE = 0x0010;
        const uint SWP_SHOWWINDOW = 0x0040;
        const uint MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// GWL_EXSTYLE and WS_EX_LAYERED are what OnHandleCreated uses to switch the layered style
        /// on or off.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const int WS_EX_LAYERED = 0x00080000;
        const int ULW_ALPHA = 0x2;
        const byte AC_SRC_OVER = 0;
        const byte AC_SRC_ALPHA = 1;
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("ole32.dll", PreserveSig = false)]
        private static extern void GetRunningObjectTable(int reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable pprot);
        [DllImport("ole32.dll", PreserveSig = false)]
        private static extern void CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);
        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(
            IntPtr hwnd,
            uint dwId,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out object ppvObject
        );
        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        [DllImport("user32.dll")]
        static extern IntPtr GetThreadDpiAwarenessContext();
        [DllImport("user32.dll")]
        static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
        [DllImport("shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, IntPtr pptDst, ref Size psize, IntPtr hdcSrc, ref Point pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        const byte VK_MENU = 0x12;
        static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        /// <summary>
        /// Order matters: the port is read first so the URL reservation, the firewall rule and the
        /// web server all use the same value, and InitializeComponent must run before centerLabel,
        /// timer1 and the menu items are touched.
        /// </summary>
        public Form1()
        {
            webPort = LoadWebPort();
            RegisterUrlAcl(webPort);
            AddFirewallRule(webPort);
            InitializeComponent();
            DoubleBuffered = true;
            TopMost = true;
            // Mono raises the first Load while it creates the handle, and a ShowInTaskbar change
            // there leaves a second window behind: Mono takes the stored value before the handle.
            if (Type.GetType("Mono.Runtime") != null)
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel"))
                    ShowInTaskbar = key?.GetValue("ShowInTaskbar") is int inTaskbar && inTaskbar == 1;
            centerLabel.Visible = false;
            // StandardDoubleClick has to be on for the form to raise MouseDoubleClick, which
            // starts and pauses the count.
            SetStyle(ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);
            UpdateDisplay();
            MouseDoubleClick += CenterLabel_MouseDoubleClick;
            // 悬浮浮窗交互：进入时显示所属幻灯片，离开隐藏
            MouseEnter += (s, e) => { mouseInsideWindow = true; UpdateSlideToolTip(); };
            MouseLeave += (s, e) => { mouseInsideWindow = false; };
            MouseDown += Form_MouseDown;
            MouseMove += Form_MouseMove;
            MouseUp += Form_MouseUp;
            // Both MouseUp handlers run; Form_MouseUp only ends the drag.
            MouseUp += Form1_MouseUp;

            timer1.Tick += Timer1_Tick;
            resetMenuItem.Click += ResetMenuItem_Click;
            topCenterMenuItem.Click += TopCenterMenuItem_Click;
            topRightMenuItem.Click += TopRightMenuItem_Click;
            closeMenuItem.Click += CloseMenuItem_Click;
            settingsMenuItem.Click += SettingsMenuItem_Click;

            // 启动内置HTTP控制服务
            webServer = new WebControlServer(this, webPort);
            webServer.Start();

            // Ticks every 500 ms once started; it is only created here, not started.
            pptTimer = new System.Windows.Forms.Timer(this.components);
            pptTimer.Interval = 500;
            pptTimer.Tick += PptTimer_Tick;

            // 背景动图定时器
            backgroundTimer = new System.Windows.Forms.Timer(this.components);
            backgroundTimer.Tick += BackgroundTimer_Tick;

            // Re-raises the window every 30 s, but not while hidden, before a handle exists, or
            // while the context menu is open, so the re-raise does not happen while the user is in
            // that menu.
            topMostTimer = new System.Windows.Forms.Timer(this.components);
            topMostTimer.Interval = 30000;
            topMostTimer.Tick += (s, e) =>
            {
                if (!timerVisible || !IsHandleCreated || !this.Visible) return; // 计时器已隐藏时不强置顶
                if (contextMenuStrip1.Visible) return;
                RestoreTopMost();
            };
            topMostTimer.Start();

            CreateTrayIcon();

            // 显示配置后屏幕分辨率/DPI 会变 → 重新贴屏 + 刷新渲染
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            FormClosing += Form1_FormClosing;
        }

        /// <summary>
        /// The fullscreen tracking is reset right away; the move and redraw are posted with
        /// BeginInvoke so they run on the UI thread. IsDisposed is checked again inside because the
        /// form can close between posting and running, and the catch absorbs a failed post when the
        /// handle goes away first.
        /// </summary>
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            settledFullscreen = null;
            fullscreenMismatchCount = 0;
            if (!IsHandleCreated || IsDisposed) return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed) return;
                    if (timerVisible) EnsureWindowOnScreen();
                    RedrawLayered();
                }));
            }
            catch { }
        }

        // === 系统托盘 ===

        private void CreateTrayIcon()
        {
            // The show, pause and log items start without text; UpdateTrayMenuState fills them now
            // and again on each Opening, so their labels always match the current state.
            trayMenu = new ContextMenuStrip();
            trayShowItem = new ToolStripMenuItem();
            trayShowItem.Click += (s, e) => ToggleTimerVisible();
            trayPauseItem = new ToolStripMenuItem();
            trayPauseItem.Click += (s, e) => ToggleCountdown();
            ToolStripMenuItem trayResetItem = new ToolStripMenuItem("重置计时");
            trayResetItem.Click += (s, e) =>
            {
                // The reset item stops timer1 and clears isCountingDown before ManualReset, so a
                // reset never leaves the count running.
                timer1.Stop();
                isCountingDown = false;
                ManualReset();
            };
            ToolStripMenuItem traySettingsItem = new ToolStripMenuItem("设置");
            traySettingsItem.Click += (s, e) => SettingsMenuItem_Click(s, EventArgs.Empty);
            ToolStripMenuItem trayForceShowItem = new ToolStripMenuItem("强制显示倒计时");
            trayForceShowItem.Click += (s, e) => ForceShowTimer();
            trayLogItem = new ToolStripMenuItem();
            trayLogItem.Click += (s, e) => ToggleDetectionLogFromTray();
            ToolStripMenuItem trayExitItem = new ToolStripMenuItem("退出程序");
            trayExitItem.Click += (s, e) => System.Windows.Forms.Application.Exit();

            trayMenu.Items.AddRange(new ToolStripItem[] {
                trayShowItem, trayPauseItem, trayResetItem,
                new ToolStripSeparator(),
                traySettingsItem,
                new ToolStripSeparator(),
                trayForceShowItem, trayLogItem,
                new ToolStripSeparator(),
                trayExitItem
            });
            trayMenu.Opening += (s, e) => UpdateTrayMenuState();
            UpdateTrayMenuState();

            trayIcon = new NotifyIcon()
            {
                Icon = this.Icon ?? System.Drawing.SystemIcons.Application,
                Text = "801倒计时",
                Visible = true,
                ContextMenuStrip = trayMenu
            };
            trayIcon.DoubleClick += (s, e) => ForceShowTimer();
        }

        /// <summary>
        /// The null checks let this run before CreateTrayIcon has built the items; a non-null
        /// detectLogTimer is read as "log collection running".
        /// </summary>
        private void UpdateTrayMenuState()
        {
            if (trayShowItem != null) trayShowItem.Text = timerVisible ? "隐藏倒计时" : "显示倒计时";
            if (trayPauseItem != null) trayPauseItem.Text = isCountingDown ? "暂停计时" : "继续计时";
            if (trayLogItem != null) trayLogItem.Text = (detectLogTimer != null) ? "停止收集日志" : "开始收集日志（30秒）";
        }

        // 主窗口关闭或意外隐藏时找回：显示 + 对准现有屏 + 置顶 + 重绘
        public void ForceShowTimer()
        {
            timerVisible = true;
            EnsureWindowOnScreen();
            Visible = true;
            RestoreTopMost();
            RedrawLayered();
            UpdateTrayMenuState();
        }

        private void ToggleDetectionLogFromTray()
        {
            // A non-null detectLogTimer means collection is already running, so this click stops
            // it.
            if (detectLogTimer != null)
            {
                StopDetectionLog();
                return;
            }
            if (!StartDetectionLog())
            {
                // A failed start shows only a three-second balloon; the menu text then stays on
                // "start".
                trayIcon?.ShowBalloonTip(3000, "801倒计时", "日志文件无法写入", ToolTipIcon.Warning);
            }
            UpdateTrayMenuState();
        }

        /// <summary>
        /// Each new handle gets WS_EX_LAYERED added, or removed when captureMode is set, from the
        /// current extended style, keeping all the other style bits.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int ex = GetWindowLong(Handle, GWL_EXSTYLE);
            SetWindowLong(Handle, GWL_EXSTYLE, captureMode ? (ex & ~WS_EX_LAYERED) : (ex | WS_EX_LAYERED));
        }

        // 分层窗口变为可见时必须补画，否则是黑窗
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) RedrawLayered();
        }

        /// <summary>
        /// The `is int` pattern accepts only a DWORD value from 1 to 65535; a missing key, a value
        /// of another type, a value out of range or any registry error all give 9051.
        /// </summary>
        private static int LoadWebPort()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel"))
                {
                    if (key?.GetValue("WebPort") is int p && p >= 1 && p <= 65535) return p;
                }
            }
            catch { }
            return 9051;
        }

        /// <summary>
        /// The old server is stopped first so its port is freed before the new one binds; the URL
        /// reservation and firewall rule are repeated for the new port.
        /// </summary>
        private void RestartWebServer(int port)
        {
            webServer?.Stop();
            webServer = null;
            webPort = port;
            RegisterUrlAcl(port);
            AddFirewallRule(port);
            var server = new WebControlServer(this, port);
            if (!server.Start())
                MessageBox.Show($"网页控制器端口 {port} 启动失败，可能已被占用或没有监听权限。\r\n错误信息：{server.LastError}", "远控启动失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The server object is stored even when Start failed, so webServer is not null
            // afterwards and its LastError can still be read.
            webServer = server;
        }

        /// <summary>
        /// The "+" host is a wildcard reservation for every host name on the port, granted to the
        /// Everyone group; netsh runs elevated through the "runas" verb, which needs
        /// UseShellExecute, and this call blocks until netsh exits.
        /// </summary>
        private void RegisterUrlAcl(int port)
        {
            try
            {
                string url = $"http://+:{port}/";
                string user = "Everyone";
                if (!IsUrlAclExists(url))
                {
                    ProcessStartInfo psi = new ProcessStartInfo("netsh", $"http add urlacl url={url} user={user}")
                    {
                        Verb = "runas",
                        CreateNoWindow = true,
                        UseShellExecute = true
                    };
                    var proc = Process.Start(psi);
                    proc.WaitForExit();
                    proc.Dispose();
                }
            }
            catch (Exception ex)
            {
                // If the user declines elevation, Process.Start throws and this message shows the
                // command to run by hand.
                MessageBox.Show($"注册URL ACL失败，请用管理员身份运行或手动执行：\r\nnetsh http add urlacl url=http://+:{port}/ user=Everyone\r\n错误信息：" + ex.Message, "端口权限错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private bool IsUrlAclExists(string url)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", "http show urlacl") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                var proc = Process.Start(psi);
                var outText = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                proc.Dispose();
                return outText.Contains(url);
            }
            catch { return false; }
        }

        /// <summary>
        /// The rule name carries the port, so each port gets its own inbound TCP rule; the check is
        /// a substring test on the "show rule" output, and only a missing rule triggers the
        /// elevated add.
        /// </summary>
        private void AddFirewallRule(int port)
        {
            try
            {
                string rule = $"quateVel_{port}";
                string checkCmd = $"advfirewall firewall show rule name={rule}";
                var psiCheck = new ProcessStartInfo("netsh", checkCmd) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                var procCheck = Process.Start(psiCheck);
                var outText = procCheck.StandardOutput.ReadToEnd();
                procCheck.WaitForExit();
                procCheck.Dispose();
                if (!outText.Contains(rule))
                {
                    string addCmd = $"advfirewall firewall add rule name={rule} dir=in action=allow protocol=TCP localport={port}";
                    ProcessStartInfo psi = new ProcessStartInfo("netsh", addCmd) { Verb = "runas", CreateNoWindow = true, UseShellExecute = true };
                    var proc = Process.Start(psi);
                    proc.WaitForExit();
                    proc.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"添加防火墙规则失败，请用管理员身份运行或手动执行：\r\nnetsh advfirewall firewall add rule name=quateVel_{port} dir=in action=allow protocol=TCP localport={port}\r\n错误信息：" + ex.Message, "防火墙规则错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only left double-clicks count. Starting clears manualOverride; pausing sets it again.
        /// </summary>
        private void CenterLabel_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (!isCountingDown)
                {
                    manualOverride = false;
                    isCountingDown = true;
                    timer1.Start();
                    return;
                }
                manualOverride = true;           // 锁定：屏蔽挂钟覆盖
                isCountingDown = false;
                timer1.Stop();
            }
        }

        /// <summary>
        /// prev is taken before the decrement so the pre-alert can detect the crossing tick. With
        /// preAlertSeconds = 60, the tick from 61 to 60 fires it; a count started at 45 never fires
        /// it, because prev is never above 60.
        /// </summary>
        private async void Timer1_Tick(object sender, EventArgs e)
        {
            int prev = remainingSeconds;
            if (remainingSeconds > 0 || allowNegative)
            {
                remainingSeconds--;
                UpdateDisplay();
                // 倒计时推进时刷新当前幻灯片提示
                if (mouseInsideWindow) UpdateSlideToolTip();
            }

            // The remainingSeconds > 0 test keeps the pre-alert from firing on the same tick as
            // the zero alarm, for example when preAlertSeconds is 0.
            if (preAlertEnabled && !preAlertTriggered && remainingSeconds > 0
                && prev > preAlertSeconds && remainingSeconds <= preAlertSeconds)
            {
                preAlertTriggered = true;
                PlayEndSound(true);
                if (flash3Enabled)
                    await FlashWindowOnceAsync();
            }
            // Because the handler returns at each await, timer1 keeps ticking during a flash;
            // later ticks see the latch set and do not repeat the alarm.
            if (remainingSeconds <= 0 && !alarmTriggered)
            {
                alarmTriggered = true;
                PlayEndSound(false);
                if (flash3Enabled)
                    await FlashWindowAsync();
            }
            // Stops at zero only when allowNegative is off; after an awaited flash this check runs
            // about 1.8 s late, but a tick in between has already stopped the timer.
            if (!allowNegative && remainingSeconds <= 0 && isCountingDown)
            {
                timer1.Stop();
                isCountingDown = false;
            }
        }
        /// <summary>
        /// One white-background, red-text pulse of 300 ms, then 300 ms with the colors captured at
        /// entry, about 600 ms in all.
        /// </summary>
        private async System.Threading.Tasks.Task FlashWindowOnceAsync()
        {
            Color origBack = BackColor;
            Color origFore = centerLabel.ForeColor;
            BackColor = Color.White;
            centerLabel.ForeColor = Color.Red;
            RedrawLayered();
            await System.Threading.Tasks.Task.Delay(300);
            BackColor = origBack;
            centerLabel.ForeColor = origFore;
            RedrawLayered();
            await System.Threading.Tasks.Task.Delay(300);
        }
        /// <summary>
        /// Three pulses of 300 ms on and 300 ms off, about 1.8 s; the colors captured at entry are
        /// put back after each pulse.
        /// </summary>
        public async System.Threading.Tasks.Task FlashWindowAsync()
        {
            Color origBack = BackColor;
            Color origFore = centerLabel.ForeColor;
            for (int i = 0; i < 3; i++)
            {
                BackColor = Color.White;
                centerLabel.ForeColor = Color.Red;
                RedrawLayered();
                await System.Threading.Tasks.Task.Delay(300);
                BackColor = origBack;
                centerLabel.ForeColor = origFore;
                RedrawLayered();
                await System.Threading.Tasks.Task.Delay(300);
            }
        }

        /// <summary>
        /// The parameter hides the field of the same name. The sign is handled apart from the
        /// digits, so -75 gives "-01:15"; minutes never roll into hours, so 6000 gives "100:00".
        /// </summary>
        private string FormatTime(int totalSeconds)
        {
            bool neg = totalSeconds < 0;
            if (neg) totalSeconds = -totalSeconds;
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            return (neg ? "-" : "") + string.Format("{0:D2}:{1:D2}", minutes, seconds);
        }
        private void Form_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Example: a click at (20, 10) inside the form stores (-20, -10); with the cursor
                // at (500, 300), Form_MouseMove puts the form at (480, 290).
                mouseOffset = new Point(-e.X, -e.Y);
                isMouseDown = true;
            }
        }
        private void Form_MouseMove(object sender, MouseEventArgs e)
        {
            if (isMouseDown)
            {
                Point mousePos = Control.MousePosition;
                mousePos.Offset(mouseOffset.X, mouseOffset.Y);
                Location = mousePos;
                // The position is written on every mouse move during a drag, not only when the
                // drag ends.
                SaveWindowLocation();
            }
        }
        private void Form_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isMouseDown = false;
            }
        }
        private void SaveWindowLocation()
        {
            // CreateSubKey opens the key or creates it; Left and Top are stored as DWORD integers,
            // the type LoadWindowLocation casts back to.
            var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\quateVel");
            key.SetValue("Left", Left);
            key.SetValue("Top", Top);
            key.Close();
        }

        private void LoadWindowLocation()
        {
            var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel");
            if (key != null)
            {
                var left = key.GetValue("Left");
                var top = key.GetValue("Top");
                // Both values must be present; a single saved coordinate is ignored.
                if (left != null && top != null)
                {
                    Left = (int)left;
                    Top = (int)top;
                }
                key.Close();
            }
            // Runs whether or not a position was saved, so a position from a screen that has since
            // been removed is corrected.
            EnsureWindowOnScreen();
        }

        // 窗口是否仍有至少 40×30 落在某个屏内
        private bool IsWindowOnScreen()
        {
            // At least 130 × 70 is assumed, so a form with no size yet is still tested. Example: a
            // form whose left edge is 30 px from a working area's right edge overlaps by only 30
            // px and counts as off that screen.
            Rectangle winR = new Rectangle(Left, Top,
                Math.Max(Width, 130), Math.Max(Height, 70));
            foreach (var s in Screen.AllScreens)
            {
                Rectangle inter = Rectangle.Intersect(winR, s.WorkingArea);
                if (inter.Width >= 40 && inter.Height >= 30)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Leaves the size unchanged and moves only the top-left corner to 50 px inside the primary
        /// screen's working area.
        /// </summary>
        private void EnsureWindowOnScreen()
        {
            if (IsWindowOnScreen()) return;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Left = wa.Left + 50;
            Top = wa.Top + 50;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Mono raises Load again when it recreates the handle (a ShowInTaskbar change); Windows once.
            if (loaded) return;
            loaded = true;
            // The saved location is restored before the registry configuration and switch states
            // are applied.
            LoadWindowLocation();
            ApplyConfigFromRegistry(applyTime: true);
            LoadSwitchStates();

            opacityMenuItem = BuildQuickMenuItem("透明度", new[] { "100%", "80%", "60%", "40%" }, new[] { 250, 200, 150, 100 }, SetOpacity);
            fontSizeMenuItem = BuildQuickMenuItem("字号", new[] { "16", "24", "32", "48" }, new[] { 16, 24, 32, 48 }, SetFontSize);
            // The quick menus go in at fixed positions 2 and 3, and the screen item goes just
            // before the last two existing items.
            contextMenuStrip1.Items.Insert(2, opacityMenuItem);
            contextMenuStrip1.Items.Insert(3, fontSizeMenuItem);
            screenMenuItem = new ToolStripMenuItem("切换屏幕");
            screenMenuItem.Click += ScreenMenuItem_Click;
            contextMenuStrip1.Items.Insert(contextMenuStrip1.Items.Count - 2, screenMenuItem);
            // Check marks and screen-item visibility are recomputed each time the menu opens, so
            // changes made from the web controller or the settings are shown.
            contextMenuStrip1.Opening += (_, __) =>
            {
                UpdateScreenMenuItemVisibility();
                UpdateQuickMenuItemChecks();
            };
        }

        /// <summary>
        /// Labels and values are paired by index, so values must be at least as long as labels. The
        /// value is copied into a loop-local so each click handler captures its own number, not the
        /// shared loop counter; Tag keeps it for check marking.
        /// </summary>
        private static ToolStripMenuItem BuildQuickMenuItem(string title, string[] labels, int[] values, Action<int> apply)
        {
            var parent = new ToolStripMenuItem(title);
            for (int i = 0; i < labels.Length; i++)
            {
                int value = values[i];
                var item = new ToolStripMenuItem(labels[i]) { Tag = value };
                item.Click += (s, args) => apply(value);
                parent.DropDownItems.Add(item);
            }
            return parent;
        }

        /// <summary>
        /// A check needs an exact match with a Tag value, so a current font size of 20 leaves every
        /// font-size item unchecked.
        /// </summary>
        private void UpdateQuickMenuItemChecks()
        {
            if (opacityMenuItem == null || fontSizeMenuItem == null) return;
            int activeOpacity = GetOpacityValue();
            foreach (ToolStripItem item in opacityMenuItem.DropDownItems)
            {
                if (item is ToolStripMenuItem mi && mi.Tag is int v) mi.Checked = v == activeOpacity;
            }
            int activeFont = GetFontSize();
            foreach (ToolStripItem item in fontSizeMenuItem.DropDownItems)
            {
                if (item is ToolStripMenuItem mi && mi.Tag is int v) mi.Checked = v == activeFont;
            }
        }

        private void ScreenMenuItem_Click(object sender, EventArgs e)
        {
            CycleScreen();
        }

        /// <summary>
        /// Moves to the next screen in Screen.AllScreens order and wraps around: with three
        /// screens, index 2 goes to 0. If the current screen is not found, IndexOf returns -1 and
        /// (-1 + 1) % n selects the first screen.
        /// </summary>
        public void CycleScreen()
        {
            Screen[] screens = Screen.AllScreens;
            if (screens.Length < 2) return;
            Screen current = Screen.FromControl(this);
            int currentIndex = Array.IndexOf(screens, current);
            Screen next = screens[(currentIndex + 1) % screens.Length];
            // The new position is 50 px inside the target screen's working area, the same offset
            // EnsureWindowOnScreen uses.
            Location = new Point(next.WorkingArea.Left + 50, next.WorkingArea.Top + 50);
        }
    }
}
