/*
 * Runs a small HTTP server that lets a browser on the local network watch and remote-control the
 * countdown form. Requests are accepted on a background thread and each one is handled on a
 * thread-pool task. The handler routes by lower-cased path and checks a login cookie, then reads
 * or drives the form, mostly through Invoke so that UI work runs on the form's thread. State
 * shared between requests is the static token table filled by the login handler and read by the
 * cookie check. Per-feature switches and the web password are read from the current user's
 * registry on every request, so setting changes apply without a restart.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace _quateVel
{
    /// <summary>
    /// Each instance is single-use: the thread built in the constructor can be started only once,
    /// and a closed HttpListener cannot be started again, so a new server means a new object.
    /// </summary>
    public class WebControlServer
    {
        // 认证 cookie 名称
        private const string AuthCookieName = "801auth";

        // 活动 token：token -> (password, expiresUtc)
        private sealed class AuthToken
        {
            /// <summary>
            /// The password that was current when the token was issued; a later password change no
            /// longer matches it, which invalidates the token.
            /// </summary>
            public string Password;
            /// <summary>
            /// Fixed at login to twelve hours after issue, in UTC so clock-zone changes do not move
            /// it.
            /// </summary>
            public DateTime ExpiresUtc;
        }
        /// <summary>
        /// Static, so tokens are shared by every server instance in the process; the concurrent
        /// dictionary lets request tasks read and remove entries while a login adds or purges them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AuthToken> tokens = new ConcurrentDictionary<string, AuthToken>();

        /// <summary>
        /// The form all status reads and commands go to; handlers reach it from thread-pool
        /// threads.
        /// </summary>
        private readonly Form1 _form1;
        /// <summary>
        /// Created in the constructor and only started in Start, so a bad port surfaces there
        /// rather than here.
        /// </summary>
        private readonly HttpListener _listener;
        private readonly Thread _serverThread;
        /// <summary>
        /// Holds the listener's exception message when Start fails; it is never cleared on a later
        /// success.
        /// </summary>
        public string LastError { get; private set; }
        /// <summary>
        /// True after a successful Start and false after Stop; the accept loop does not read it.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Only prepares the listener and thread; nothing listens until Start is called.
        /// </summary>
        public WebControlServer(Form1 form1, int port)
        {
            _form1 = form1;
            // The "+" host wildcard accepts requests under any host name on the port. Registering
            // such a prefix usually needs a URL reservation or elevated rights, otherwise Start
            // fails.
            _listener = new HttpListener();
            // 监听所有网络接口，允许局域网访问
            _listener.Prefixes.Add($"http://+:{port}/");
            // Background, so the accept loop never keeps the process alive after the form closes.
            _serverThread = new Thread(ServerLoop) { IsBackground = true };
        }

        /// <summary>
        /// Returns false with LastError set when the listener cannot bind, and starts the accept
        /// thread only after binding succeeds.
        /// </summary>
        public bool Start()
        {
            try
            {
                _listener.Start();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // Closing releases the half-initialised listener; any error from Close is ignored
                // because the start failure is already being reported.
                try { _listener.Close(); } catch { }
                return false;
            }
            _serverThread.Start();
            IsRunning = true;
            return true;
        }

        /// <summary>
        /// Stopping the listener makes the blocked GetContext call throw, which ends the accept
        /// loop; the thread is not joined.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
        }

        /// <summary>
        /// Blocks in GetContext for each connection and hands it off at once, so accepting never
        /// waits on a handler.
        /// </summary>
        private void ServerLoop()
        {
            while (true)
            {
                try
                {
                    HttpListenerContext context = _listener.GetContext();
                    // 每个请求放到单独线程，避免长任务阻塞其他请求
                    Task.Run(() => HandleRequest(context));
                }
                catch
                {
                    // Any exception, including the one raised when Stop closes the listener, ends
                    // the loop for good; it is not restarted.
                    break;
                }
            }
        }

        /// <summary>取当前设置的网页控制密码（空表示未设置）</summary>
        private static string GetPassword()
        {
            // Reads the password from the current user's registry on every call. A missing key, a
            // missing or non-string value, or a read error all yield an empty string, which turns
            // authentication off.
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel"))
                    return (rk?.GetValue("WebPassword") as string) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>请求是否已通过认证（未设置密码时所有请求都放行）</summary>
        private static bool IsAuthorized(HttpListenerRequest request)
        {
            // The password is read once and compared to the one stored with the token, so one
            // check is consistent even if the password changes mid-request.
            string pwd = GetPassword();
            if (string.IsNullOrEmpty(pwd)) return true;
            Cookie c = request.Cookies[AuthCookieName];
            if (c == null || string.IsNullOrEmpty(c.Value)) return false;
            AuthToken tok;
            if (!tokens.TryGetValue(c.Value, out tok)) return false;
            // An expired token, or one issued under a different password, is removed on first
            // sight, so stale entries also leave the table between purges.
            if (tok.ExpiresUtc <= DateTime.UtcNow || tok.Password != pwd)
            {
                AuthToken removed; tokens.TryRemove(c.Value, out removed);
                return false;
            }
            return true;
        }

        /// <summary>清理已过期的 token</summary>
        private static void PurgeExpiredTokens()
        {
            // Only called at login; enumerating a ConcurrentDictionary while removing from it is
            // allowed and does not throw.
            DateTime now = DateTime.UtcNow;
            foreach (var kv in tokens)
                if (kv.Value.ExpiresUtc <= now) { AuthToken removed; tokens.TryRemove(kv.Key, out removed); }
        }

        /// <summary>
        /// Routes one request and always closes the response. Login is handled before the auth
        /// check, a few GET pages skip it, and everything else needs a valid cookie. Any exception
        /// ends in a 500.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            try
            {
                // Disabling keep-alive closes the connection after each response, so every poll
                // opens a new connection.
                context.Response.KeepAlive = false;
                // Lower-casing makes every route match case-insensitively and also lower-cases the
                // hex session ids used by the preview routes.
                string path = context.Request.Url.AbsolutePath.ToLower();

                // 登录接口：对比提交的密码与设置的密码，通过则发放 token
                if (context.Request.HttpMethod == "POST" && path == "/login")
                {
                    HandleLogin(context);
                    return;
                }

                // 认证检查：靜态页面不需要认证，其他请求需要 token
                bool isStaticPage = context.Request.HttpMethod == "GET" &&
                    (path == "/" || path.Length == 0 || path == "/monitor" || path == "/monitor.html" ||
                     path == "/bootstrap.min.css");
                // A failed check answers 401 with a short text body so the page can show its login
                // prompt; the request goes no further.
                if (!isStaticPage && !IsAuthorized(context.Request))
                {
                    context.Response.StatusCode = 401;
                    byte[] eb = Encoding.UTF8.GetBytes("unauthorized");
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.ContentLength64 = eb.Length;
                    context.Response.OutputStream.Write(eb, 0, eb.Length);
                    context.Response.Close();
                    return;
                }

                // Answers the polling page with one JSON snapshot of timer state, display
                // appearance, remote-control permissions, presentation apps and screen position.
                if (path == "/status")
                {
                    // 状态接口：从主窗体读取实时数据返回JSON
                    string state = _form1.GetCountdownState();
                    int seconds = _form1.GetRemainingSeconds();
                    int totalSeconds = _form1.GetTotalSeconds();
                    // Integer division with a floor of 1: 125 seconds gives 2, and 59, 0 or any
                    // negative remainder gives 1.
                    int minutes = Math.Max(1, seconds / 60);
                    bool isRunning = _form1.IsCountingDown();
                    bool showTimer = _form1.IsTimerVisible();
                    bool flash3 = _form1.IsFlash3Enabled();
                    bool pptAuto = _form1.IsPptAutoEnabled();
                    bool showSlideInfo = _form1.IsShowSlideInfoEnabled();
                    bool sound = _form1.IsSoundEnabled();
                    int opacity = _form1.GetOpacityValue();
                    int fontSize = _form1.GetFontSize();
                    bool allowNegative = _form1.IsAllowNegativeEnabled();
                    bool pureSlide = _form1.IsPureSlideModeEnabled();
                    string slideInfo = _form1.GetLastSlideInfo();

                    string displayText = "";
                    string displayFontFamily = "";
                    int displayFore = 0, displayBack = 0, displayFontSize = 16;
                    int displayFontStyle = 0, displayStyleKind = 0, displayPadding = 16;
                    int displayWidth = 0, displayHeight = 0;
                    // Display values are read in one Invoke on the UI thread. If the form is gone
                    // or a getter throws, the defaults above are sent instead (font size 16,
                    // padding 16, zero colours and sizes).
                    try
                    {
                        _form1.Invoke((Action)(() => {
                            displayText = _form1.GetDisplayText();
                            displayFore = _form1.GetDisplayForeColor();
                            displayBack = _form1.GetDisplayBackColor();
                            displayFontFamily = _form1.GetDisplayFontFamily();
                            displayFontSize = _form1.GetDisplayFontSizePx();
                            displayFontStyle = _form1.GetDisplayFontStyle();
                            displayStyleKind = _form1.GetCountdownStyleKind();
                            displayPadding = _form1.GetPaddingValue();
                            displayWidth = _form1.GetDisplayWidth();
                            displayHeight = _form1.GetDisplayHeight();
                        }));
                    }
                    catch { }

                    // 线控权限
                    RegistryKey rkP = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel");
                    object vT = rkP?.GetValue("SetTime");
                    // Each permission is 1 when the value is missing or not a DWORD, matching
                    // Allow. Any other integer, such as 0, is passed through as stored.
                    int setTime = (vT is int) ? (int)vT : 1;
                    object vS = rkP?.GetValue("StartPauseReset");
                    int startPauseReset = (vS is int) ? (int)vS : 1;
                    object vPos = rkP?.GetValue("RemoteWindowPosition");
                    int permWindow = (vPos is int) ? (int)vPos : 1;
                    object vApp = rkP?.GetValue("RemoteAppearance");
                    int permAppearance = (vApp is int) ? (int)vApp : 1;
                    object vFlSn = rkP?.GetValue("RemoteFlashSound");
                    int permFlashSound = (vFlSn is int) ? (int)vFlSn : 1;
                    object vSt = rkP?.GetValue("RemoteSettings");
                    int permSettings = (vSt is int) ? (int)vSt : 1;
                    object vPr = rkP?.GetValue("RemotePresentation");
                    int permPresentation = (vPr is int) ? (int)vPr : 1;
                    object vPv = rkP?.GetValue("RemoteDocPreview");
                    int permDocPreview = (vPv is int) ? (int)vPv : 1;
                    rkP?.Close();

                    // 放映中的应用状态（每次轮询都返回）
                    string foregroundInfo = _form1.GetForegroundAppInfo();
                    bool slideShowActive = _form1.IsSlideShowPresenting();

                    // 演示程序列表
                    var appList = _form1.GetPresentationApps();
                    // Kind strings are matched exactly, so only entries reported as "powerpoint"
                    // or "wps" count toward the installed-apps label.
                    bool hasPpt = appList.Exists(a => a.Kind == "powerpoint");
                    bool hasWps = appList.Exists(a => a.Kind == "wps");
                    string installedApps = hasPpt && hasWps ? "Microsoft PowerPoint 和 WPS 演示" :
                        hasPpt ? "Microsoft PowerPoint" :
                        hasWps ? "WPS 演示" : "";
                    // The app list is built by hand as a JSON array; every string field passes
                    // through EscapeJson and the process id is written as a bare number.
                    StringBuilder apps = new StringBuilder("[");
                    for (int i = 0; i < appList.Count; i++)
                    {
                        Form1.PresentationAppInfo a = appList[i];
                        if (i > 0) apps.Append(',');
                        apps.Append("{\"id\":").Append(a.ProcessId)
                            .Append(",\"kind\":\"").Append(EscapeJson(a.Kind))
                            .Append("\",\"name\":\"").Append(EscapeJson(a.Name))
                            .Append("\",\"title\":\"").Append(EscapeJson(a.Title))
                            .Append("\"}");
                    }
                    apps.Append(']');

                    // 当前窗口所在屏幕
                    int screenCount = 1, screenIndex = 1;
                    try
                    {
                        // Screen lookup needs the UI thread. If the form is not found among
                        // AllScreens, IndexOf returns -1 and the index becomes 0; if Invoke fails,
                        // both values stay 1.
                        _form1.Invoke((Action)(() => {
                            screenCount = Screen.AllScreens.Length;
                            Screen s = Screen.FromControl(_form1);
                            screenIndex = Array.IndexOf(Screen.AllScreens, s) + 1;
                        }));
                    }
                    catch { }

                    // Strings go through EscapeJson, numbers are written bare, and booleans are
                    // written as JSON literals, so the page can parse the whole snapshot directly.
                    string json = $"{{\"state\":\"{EscapeJson(state)}\",\"seconds\":{seconds},\"totalSeconds\":{totalSeconds},\"minutes\":{minutes},\"isRunning\":{(isRunning ? "true" : "false")},\"showTimer\":{(showTimer ? "true" : "false")},\"flash3\":{(flash3 ? "true" : "false")},\"pptAuto\":{(pptAuto ? "true" : "false")},\"showSlideInfo\":{(showSlideInfo ? "true" : "false")},\"sound\":{(sound ? "true" : "false")},\"opacity\":{opacity},\"fontSize\":{fontSize},\"allowNegative\":{(allowNegative ? "true" : "false")},\"pureSlide\":{(pureSlide ? "true" : "false")},\"slideInfo\":\"{EscapeJson(slideInfo)}\",\"displayText\":\"{EscapeJson(displayText)}\",\"displayForeColor\":{displayFore},\"displayBackColor\":{displayBack},\"displayFontFamily\":\"{EscapeJson(displayFontFamily)}\",\"displayFontSize\":{displayFontSize},\"displayFontStyle\":{displayFontStyle},\"displayStyle\":{displayStyleKind},\"displayPadding\":{displayPadding},\"displayWidth\":{displayWidth},\"displayHeight\":{displayHeight},\"setTime\":{setTime},\"startPauseReset\":{startPauseReset},\"permWindow\":{permWindow},\"permAppearance\":{permAppearance},\"permFlashSound\":{permFlashSound},\"permSettings\":{permSettings},\"permPresentation\":{permPresentation},\"permDocPreview\":{permDocPreview},\"presentationApp\":\"{EscapeJson(installedApps)}\",\"slideShowActive\":{(slideShowActive ? "true" : "false")},\"presentationApps\":{apps.ToString()},\"foregroundInfo\":\"{EscapeJson(foregroundInfo)}\",\"screenCount\":{screenCount},\"screenIndex\":{screenIndex}}}";
                    byte[] buf = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    // The no-cache headers keep browsers and proxies from answering later polls
                    // with an old snapshot.
                    context.Response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    context.Response.ContentLength64 = buf.Length;
                    context.Response.OutputStream.Write(buf, 0, buf.Length);
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    // 读取请求体后查一次权限，供下面的命令分支使用
                    string body;
                    // The whole body is read before any command runs; commands that carry a value
                    // expect the body to be just that value as plain text, such as "300".
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                        body = reader.ReadToEnd();
                    // Each Allow call opens the registry again, so permissions reflect the current
                    // settings for this request only.
                    bool permStart = Allow("StartPauseReset");
                    bool permTime = Allow("SetTime");
                    bool permPos = Allow("RemoteWindowPosition");
                    bool permApp = Allow("RemoteAppearance");
                    bool permFlSn = Allow("RemoteFlashSound");
                    bool permSet = Allow("RemoteSettings");
                    bool permPres = Allow("RemotePresentation");

                    // 命令转发到 UI 线程执行
                    if (path == "/toggle")
                    {
                        // 启动 / 暂停
                        if (permStart) _form1.Invoke((Action)(() => _form1.ToggleCountdown()));
                    }
                    else if (path == "/reset")
                    {
                        // 重置（复原）
                        if (permStart) _form1.Invoke((Action)(() => _form1.ManualReset()));
                    }
                    else if (path == "/flash")
                    {
                        // 远端发起闪烁
                        if (permFlSn) _form1.Invoke((Action)(async () => await _form1.FlashWindowAsync()));
                    }
                    else if (path == "/testsound")
                    {
                        // 远端测试声音
                        if (permFlSn) _form1.Invoke((Action)(() => _form1.TestSound()));
                    }
                    else if (path == "/settime")
                    {
                        // 设置倒计时剩余秒数
                        int seconds;
                        // int.TryParse accepts surrounding whitespace and a sign, so " -30" passes
                        // as -30. Bodies that do not parse, or a denied permission, are dropped
                        // silently and still get 204.
                        if (permTime && int.TryParse(body, out seconds))
                            _form1.Invoke((Action)(() => _form1.SetRemainingSeconds(seconds)));
                    }
                    else if (path == "/settotaltime")
                    {
                        // 远端设置定时总时长（分钟）
                        // 1..35791394 分钟封顶（防 int32 毫秒溢出）
                        int minutes;
                        // Zero, negative or non-numeric bodies are ignored. The cap keeps minutes
                        // × 60 within an int: 35791394 × 60 = 2,147,483,640, just under
                        // Int32.MaxValue (2,147,483,647).
                        if (permTime && int.TryParse(body, out minutes) && minutes > 0)
                        {
                            if (minutes > 35791394) minutes = 35791394;
                            _form1.Invoke((Action)(() => _form1.SetTotalTimeMinutes(minutes)));
                        }
                    }
                    // 远端窗口定位（设置中的线控位置权限门控）
                    else if (path == "/setrighttop")
                    {
                        if (permPos) _form1.Invoke((Action)(() => _form1.MoveToRightTop()));
                    }
                    else if (path == "/setlefttop")
                    {
                        if (permPos) _form1.Invoke((Action)(() => _form1.MoveToLeftTop()));
                    }
                    else if (path == "/settopcenter")
                    {
                        if (permPos) _form1.Invoke((Action)(() => _form1.MoveToTopCenter()));
                    }
                    else if (path == "/moveup")
                    {
                        // Nudges use a fixed step of 20 pixels; negative y moves the window up and
                        // negative x moves it left.
                        if (permPos) _form1.Invoke((Action)(() => _form1.MoveBy(0, -20)));
                    }
                    else if (path == "/movedown")
                    {
                        if (permPos) _form1.Invoke((Action)(() => _form1.MoveBy(0, 20)));
                    }
                    else if (path == "/moveleft")
                    {
                        if (permPos) _form1.Invoke((Action)(() => _form1.MoveBy(-20, 0)));
                    }
                    else if (path == "/moveright")
                    {
                        if (permPos) _form1.Invoke((Action)(() => _form1.MoveBy(20, 0)));
                    }
                    else if (path == "/cyclescreen")
                    {
                        if (permPos) _form1.Invoke((Action)(() => _form1.CycleScreen()));
                    }
                    else if (path == "/setfontsize")
                    {
                        int size;
                        if (permApp && int.TryParse(body, out size))
                            _form1.Invoke((Action)(() => _form1.SetFontSize(size)));
                    }
                    else if (path == "/setopacity")
                    {
                        int opacity;
                        if (permApp && int.TryParse(body, out opacity))
                            _form1.Invoke((Action)(() => _form1.SetOpacity(opacity)));
                    }
                    else if (path == "/setshowtimer")
                    {
                        if (permSet) _form1.Invoke((Action)(() => _form1.ToggleTimerVisible()));
                    }
                    else if (path == "/setflash3")
                    {
                        if (permSet) _form1.Invoke((Action)(() => _form1.ToggleFlash3()));
                    }
                    else if (path == "/togglesound")
                    {
                        if (permSet) _form1.Invoke((Action)(() => _form1.ToggleSound()));
                    }
                    else if (path == "/togglepptauto")
                    {
                        if (permSet) _form1.Invoke((Action)(() => _form1.TogglePptAuto()));
                    }
                    else if (path == "/toggleslideinfo")
                    {
                        if (permSet) _form1.Invoke((Action)(() => _form1.ToggleShowSlideInfo()));
                    }
                    else if (path == "/toggleallownegative")
                    {
                        if (permSet) _form1.Invoke((Action)(() => _form1.ToggleAllowNegative()));
                    }
                    else if (path == "/togglepureslide")
                    {
                        if (permSet) _form1.Invoke((Action)(() => _form1.TogglePureSlideMode()));
                    }
                    else if (path == "/startshow")
                    {
                        // The body is trimmed and passed to the form as the target to start, so it
                        // may be empty.
                        string target = body.Trim();
                        if (permPres) _form1.Invoke((Action)(() => _form1.StartSlideShow(target)));
                    }
                    else if (path == "/closeshow")
                    {
                        if (permPres) _form1.Invoke((Action)(() => _form1.CloseSlideShowApp()));
                    }
                    else if (path == "/setpresentermode")
                    {
                        int mode;
                        if (permPres && int.TryParse(body, out mode))
                            _form1.Invoke((Action)(() => _form1.SetPresenterMode(mode)));
                    }
                    else if (path == "/setpodiummode")
                    {
                        int podiumMode;
                        // Either the presentation permission or the document-preview permission is
                        // enough for this one command.
                        if ((permPres || Allow("RemoteDocPreview")) && int.TryParse(body, out podiumMode))
                            _form1.Invoke((Action)(() => _form1.SetPodiumMode(podiumMode)));
                    }
                    else if (path == "/nextslide" || path == "/prevslide" || path == "/gotoslide" || path == "/endshow")
                    {
                        // 演示控制：直接在请求线程执行并返回结果
                        string cmd = path == "/nextslide" ? "next" : path == "/prevslide" ? "prev"
                            : path == "/gotoslide" ? "goto" : "end";
                        // Page stays 0 when the goto body is not a number. The other commands
                        // ignore it.
                        int page = 0;
                        if (cmd == "goto") int.TryParse(body, out page);
                        // With control disabled the reply says so; when allowed, err comes from
                        // the form. EscapeJson turns a null error into an empty string.
                        string err = permPres ? null : "放映控制已禁用";
                        bool ok = false;
                        // Unlike the other commands this runs on the request thread without
                        // Invoke, so the form's result can be returned in this response.
                        if (permPres) ok = _form1.SlideShowControl(cmd, page, out err);
                        string json = "{\"ok\":" + (ok ? "true" : "false") + ",\"error\":\"" + EscapeJson(err) + "\"}";
                        byte[] buf = Encoding.UTF8.GetBytes(json);
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = "application/json; charset=utf-8";
                        context.Response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                        context.Response.ContentLength64 = buf.Length;
                        context.Response.OutputStream.Write(buf, 0, buf.Length);
                        context.Response.Close();
                        return;
                    }
                    // Every command except slide control ends here with 204. That includes denied,
                    // malformed and unknown POST paths, so the client cannot tell them apart.
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "GET" && path == "/preview")
                {
                    // 放映预览：NDJSON 流
                    if (!Allow("RemoteDocPreview"))
                    {
                        // Denied preview answers 403 with no body.
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        return;
                    }
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/x-ndjson; charset=utf-8";
                    context.Response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    // Chunked transfer lets each line reach the client as soon as it is flushed,
                    // before the total length is known.
                    context.Response.SendChunked = true;  // 分块传输，进度行随时可读
                    Stream outStream = context.Response.OutputStream;
                    object writeLock = new object();
                    bool writeFailed = false;
                    // All three preview callbacks share this writer. The lock keeps lines from
                    // interleaving if callbacks arrive on different threads, and after the first
                    // write failure, such as a closed connection, later lines are dropped instead
                    // of throwing into the preview code.
                    Action<string> writeLine = (line) =>
                    {
                        if (writeFailed) return;
                        try
                        {
                            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
                            lock (writeLock) { outStream.Write(b, 0, b.Length); outStream.Flush(); }
                        }
                        catch { writeFailed = true; }
                    };
                    _form1.StreamPresentationPreview(
                        (p) => writeLine($"{{\"total\":{p.Total},\"current\":{p.Current},\"session\":\"{p.Session}\"}}"),
                        (i, src) => writeLine($"{{\"i\":{i},\"src\":\"{src}\"}}"),
                        (err) => writeLine("{\"error\":\"" + EscapeJson(err) + "\"}"));
                    // The final done line is the client's signal that the stream is complete; it
                    // is skipped as well once a write has failed.
                    writeLine("{\"done\":true}");
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "GET" && path == "/slidecurrent")
                {
                    // 当前放映页码与演示模式
                    if (!Allow("RemoteDocPreview") && !Allow("RemotePresentation"))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        return;
                    }
                    // Current page comes straight from the form, while the total is parsed from
                    // the "current/total" slide text. For example "3/12" splits into two parts and
                    // gives 12; text in any other shape leaves the total at 0.
                    int current = _form1.GetCurrentSlideIndex();
                    int total = 0;
                    string slideInfo = _form1.GetLastSlideInfo();
                    if (!string.IsNullOrEmpty(slideInfo))
                    {
                        string[] parts = slideInfo.Split('/');
                        if (parts.Length == 2) int.TryParse(parts[1], out total);
                    }
                    int presenterMode = _form1.GetPresenterMode();
                    int podiumMode = _form1.GetPodiumMode();
                    // ok is true only when the current page is positive, and only then is the
                    // current page included.
                    string json = current > 0
                        ? $"{{\"ok\":true,\"current\":{current},\"total\":{total},\"presenterMode\":{presenterMode},\"podiumMode\":{podiumMode}}}"
                        : $"{{\"ok\":false,\"total\":{total},\"presenterMode\":{presenterMode},\"podiumMode\":{podiumMode}}}";
                    byte[] buf = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    context.Response.ContentLength64 = buf.Length;
                    context.Response.OutputStream.Write(buf, 0, buf.Length);
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "GET" && path.StartsWith("/presenterslide/"))
                {
                    // 演讲者视图实时页：导出指定页 PNG
                    if (!Allow("RemotePresentation") && !Allow("RemoteDocPreview"))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        return;
                    }
                    // For "/presenterslide/5.png" the key becomes "5"; a name without ".png"
                    // becomes empty and fails the digit check.
                    string slideKey = path.Substring("/presenterslide/".Length);
                    slideKey = slideKey.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        ? slideKey.Substring(0, slideKey.Length - 4) : "";
                    int page = 0;
                    // IsDigits rules out signs and spaces, TryParse rules out values too large for
                    // an int, and page > 0 rules out "0". Any of these failures keeps the "参数错误"
                    // error.
                    bool pageOk = IsDigits(slideKey) && int.TryParse(slideKey, out page) && page > 0;
                    string file = null;
                    string error = "参数错误";
                    if (pageOk)
                        file = _form1.ExportPresenterSlide(page, out error);
                    if (file == null)
                    {
                        // Failed exports answer 500 with the error text, or "导出失败" when the form
                        // gave null.
                        byte[] errorBytes = Encoding.UTF8.GetBytes(error ?? "导出失败");
                        context.Response.StatusCode = 500;
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        context.Response.ContentLength64 = errorBytes.Length;
                        context.Response.OutputStream.Write(errorBytes, 0, errorBytes.Length);
                        context.Response.Close();
                        return;
                    }
                    // The exported PNG is read whole into memory and sent with no-store, since the
                    // same page number can render differently as the show changes.
                    byte[] png = File.ReadAllBytes(file);
                    context.Response.ContentType = "image/png";
                    context.Response.AddHeader("Cache-Control", "no-store");
                    context.Response.ContentLength64 = png.Length;
                    context.Response.OutputStream.Write(png, 0, png.Length);
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "GET" && path.StartsWith("/previewfile/"))
                {
                    // 放映预览图：按会话目录与页号文件名取图
                    string[] parts = path.Substring("/previewfile/".Length).Split('/');
                    bool safe = parts.Length == 2 && IsHexId(parts[0]);
                    string fileName = safe ? Path.GetFileName(parts[1]) : "";
                    string filePath = safe && fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && IsDigits(Path.GetFileNameWithoutExtension(fileName))
                        ? Path.Combine(Application.StartupPath, @"preview\" + parts[0], fileName)
                        : null;
                    // Any shape mismatch, or a file that does not exist, gives a bare 404.
                    if (filePath == null || !File.Exists(filePath))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    byte[] pngBytes = File.ReadAllBytes(filePath);
                    context.Response.ContentType = "image/png";
                    // These images can be cached for an hour (3600 s).
                    context.Response.AddHeader("Cache-Control", "max-age=3600");
                    context.Response.ContentLength64 = pngBytes.Length;
                    context.Response.OutputStream.Write(pngBytes, 0, pngBytes.Length);
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "GET" && path.StartsWith("/previewhd/"))
                {
                    // 高清页面：按需导出
                    if (!Allow("RemoteDocPreview"))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        return;
                    }
                    // Takes the same "<hex id>/<digits>.png" shape as preview files, but here the
                    // session id and page number are passed to the form to render a
                    // high-resolution page on demand.
                    string[] parts = path.Substring("/previewhd/".Length).Split('/');
                    bool safe = parts.Length == 2 && IsHexId(parts[0]);
                    string pageName = safe ? Path.GetFileNameWithoutExtension(parts[1]) : "";
                    bool pageOk = safe && parts[1].EndsWith(".png", StringComparison.OrdinalIgnoreCase) && IsDigits(pageName);
                    int page = pageOk ? int.Parse(pageName) : 0;
                    string file = null;
                    string error = "参数错误";
                    if (pageOk)
                        file = _form1.ExportHighResSlide(parts[0], page, out error);
                    if (file == null)
                    {
                        byte[] errorBytes = Encoding.UTF8.GetBytes(error ?? "导出失败");
                        context.Response.StatusCode = 500;
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        context.Response.ContentLength64 = errorBytes.Length;
                        context.Response.OutputStream.Write(errorBytes, 0, errorBytes.Length);
                        context.Response.Close();
                        return;
                    }
                    byte[] png = File.ReadAllBytes(file);
                    context.Response.ContentType = "image/png";
                    context.Response.AddHeader("Cache-Control", "no-store");
                    context.Response.ContentLength64 = png.Length;
                    context.Response.OutputStream.Write(png, 0, png.Length);
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "GET" && path == "/bootstrap.min.css")
                {
                    // 本地 CSS
                    string cssPath = Path.Combine(Application.StartupPath, "bootstrap.min.css");
                    if (!File.Exists(cssPath))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    byte[] cssBytes = File.ReadAllBytes(cssPath);
                    context.Response.ContentType = "text/css; charset=utf-8";
                    // 604800 seconds is seven days of public caching.
                    context.Response.AddHeader("Cache-Control", "public, max-age=604800");
                    context.Response.ContentLength64 = cssBytes.Length;
                    context.Response.OutputStream.Write(cssBytes, 0, cssBytes.Length);
                    context.Response.Close();
                }
                else if (context.Request.HttpMethod == "GET" && (path == "/monitor" || path == "/monitor.html"))
                {
                    // 演示页面实时监看
                    string mPath = Path.Combine(Application.StartupPath, "monitor.html");
                    if (!File.Exists(mPath))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    byte[] mBytes = Encoding.UTF8.GetBytes(File.ReadAllText(mPath, Encoding.UTF8));
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    context.Response.ContentLength64 = mBytes.Length;
                    context.Response.OutputStream.Write(mBytes, 0, mBytes.Length);
                    context.Response.Close();
                }
                else
                {
                    // 默认返回网页
                    string html = GetHtml();
                    byte[] buf = Encoding.UTF8.GetBytes(html);
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    context.Response.ContentLength64 = buf.Length;
                    context.Response.OutputStream.Write(buf, 0, buf.Length);
                    context.Response.Close();
                }
            }
            catch
            {
                // Setting the status can itself throw once headers have been sent, so each cleanup
                // step is tried on its own.
                try { context.Response.StatusCode = 500; } catch { }
                try { context.Response.Close(); } catch { }
            }
        }

        private static string EscapeJson(string s)
        {
            // 显式转换控制字符，确保 JSON 合法
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        private static bool IsHexId(string s)
        {
            // Accepts exactly 16 hexadecimal characters in either case; an empty or differently
            // sized string is rejected.
            if (string.IsNullOrEmpty(s) || s.Length != 16) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }

        private static bool IsDigits(string s)
        {
            // Accepts only ASCII '0' to '9' and rejects the empty string, so signs, spaces and
            // other digit scripts fail.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>读取线控权限注册表值（0=关、1=开），缺值或读取失败视为允许</summary>
        private static bool Allow(string name)
        {
            // Only a stored DWORD of exactly 1 allows the action, and any other number denies it.
            // A missing key or value, a non-integer value, or a read error all allow it.
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel"))
                {
                    object v = rk?.GetValue(name);
                    int iv = (v is int) ? (int)v : 1;
                    return iv == 1;
                }
            }
            catch { return true; }
        }

        private void HandleLogin(HttpListenerContext context)
        {
            // The raw body must equal the password exactly, with no trimming. With no password
            // set, an empty body matches and still issues a token.
            string pwd = GetPassword();
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                body = reader.ReadToEnd();
            if (body == pwd)
            {
                // Expired tokens are purged only here, so the table is cleaned each time someone
                // logs in.
                PurgeExpiredTokens();
                // The "N" format gives 32 hex digits with no dashes, usable as a cookie value
                // without quoting.
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = new AuthToken { Password = pwd, ExpiresUtc = DateTime.UtcNow.AddHours(12) };
                // Max-Age 43200 seconds is the same twelve hours as the stored expiry, so cookie
                // and token lapse together.
                context.Response.AddHeader("Set-Cookie", AuthCookieName + "=" + token + "; Path=/; Max-Age=43200; HttpOnly; SameSite=Lax");
                context.Response.StatusCode = 204;
            }
            else
            {
                context.Response.StatusCode = 403;
                byte[] eb = Encoding.UTF8.GetBytes("wrong password");
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = eb.Length;
                context.Response.OutputStream.Write(eb, 0, eb.Length);
            }
            // Closed on both outcomes: 204 on success, or 403 with a "wrong password" body.
            context.Response.Close();
        }

        private string GetHtml()
        {
            // The template is read from disk on every page request, so edits to it show up on
            // reload.
            string html = File.ReadAllText(Application.StartupPath + @"\webcontrol.html", Encoding.UTF8);
            string state = _form1.GetCountdownState();
            int seconds = _form1.GetRemainingSeconds();
            int minutes = Math.Max(1, seconds / 60);
            bool isRunning = _form1.IsCountingDown();
            bool showTimer = _form1.IsTimerVisible();
            bool flash3 = _form1.IsFlash3Enabled();
            RegistryKey rkP = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\quateVel");
            object valT = rkP?.GetValue("SetTime");
            int setTime = (valT is int) ? (int)valT : 1;
            object valS = rkP?.GetValue("StartPauseReset");
            int startPauseReset = (valS is int) ? (int)valS : 1;
            rkP?.Close();
            string foregroundInfo = _form1.GetForegroundAppInfo();
            // Placeholders are plain string replacements in the template; any placeholder missing
            // from the template is simply not filled. needAuth tells the page whether to ask for a
            // password, checking the registry again.
            return html.Replace("{{state}}", state)
                       .Replace("{{seconds}}", seconds.ToString())
                       .Replace("{{minutes}}", minutes.ToString())
                       .Replace("{{toggleText}}", isRunning ? "暂停" : "启动")
                       .Replace("{{showTimerChecked}}", showTimer ? "checked" : "")
                       .Replace("{{flash3Checked}}", flash3 ? "checked" : "")
                       .Replace("{{setTime}}", setTime.ToString())
                       .Replace("{{startPauseReset}}", startPauseReset.ToString())
                       .Replace("{{hostInfo}}", GetHostInfo())
                       .Replace("{{needAuth}}", string.IsNullOrEmpty(GetPassword()) ? "false" : "true")
                       .Replace("{{foregroundInfo}}", foregroundInfo)
                       .Replace("{{version}}", GetBuildVersion());
        }

        private static string GetBuildVersion()
        {
            try
            {
                // A non-empty version.txt next to the executable takes precedence; an empty or
                // unreadable file falls back to the assembly's product version.
                string vp = Path.Combine(Application.StartupPath, "version.txt");
                if (File.Exists(vp))
                {
                    string v = File.ReadAllText(vp).Trim();
                    if (v.Length > 0) return v;
                }
            }
            catch { }
            return Application.ProductVersion;
        }

        private string GetHostInfo()
        {
            string host = "";
            try
            {
                // Takes the first IPv4 address of the local host name; with none, or when lookup
                // fails, the address part stays empty.
                foreach (IPAddress addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (addr.AddressFamily == AddressFamily.InterNetwork) { host = addr.ToString(); break; }
            }
            catch { }
            // Non-breaking spaces around the bar keep HTML from collapsing or wrapping the
            // separator.
            return Environment.UserName + " @ " + Environment.MachineName + "\u00A0\u00A0|\u00A0\u00A0" + host;
        }
    }
}
