/*
 * Lets a phone or web page drive a PowerPoint or WPS slideshow running on this machine. Two
 * registry flags choose how commands are sent: COM automation of the running application (the
 * default) or synthetic key presses to the foreground window (presenter mode). Each COM call runs
 * on a fresh STA thread that the caller joins, so results captured by the lambda are ready on
 * return. SlideShowControl and GetCurrentSlideIndex share previewExportLock and back off when it
 * is held. Other methods list presentation processes, describe the foreground window and start
 * preview export behind an interlocked busy flag.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Media;
using Microsoft.Win32;
using QRCoder;

namespace _quateVel
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds both mode flags; the readers open it read-only
        /// and get 0 when it is absent, while the setters create it on demand.
        /// </summary>
        static readonly string RegPath = @"SOFTWARE\quateVel";
        static readonly string RegKeyPresenterMode = "PresenterMode";
        static readonly string RegKeyPodiumMode = "PodiumMode";

        /// <summary>
        /// IsSlideShowPresenting compares DetectFullscreenKind's result against SlideShow.
        /// </summary>
        public enum FullscreenKind { None, SlideShow, Playing }

        /// <summary>
        /// One entry per presentation process that has a main window, filled by
        /// CollectPresentationApps; Kind is "powerpoint" for powerpnt and "wps" for both wpp and
        /// wps.
        /// </summary>
        public class PresentationAppInfo
        {
            public int ProcessId;
            public string Kind;
            public string Name;
            public string Title;
        }

        /// <summary>
        /// Payload handed to the onStart callback of StreamPresentationPreview.
        /// </summary>
        public class PreviewProgress
        {
            public int Total;
            public int Current;
            public string Session;
        }

        /// <summary>找 PowerPoint/WPS 放映窗口：优先 screenClass，回退任意可见放映窗。</summary>
        static IntPtr FindSlideShowWindow()
        {
            // Process ids of every process named powerpnt, wpp or wps; each Process is disposed
            // right after its Id is read, and lookup failures just skip that name.
            var pids = new HashSet<uint>();
            foreach (var name in new[] { "powerpnt", "wpp", "wps" })
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(name))
                        using (p)
                        {
                            try { pids.Add((uint)p.Id); } catch { }
                        }
                }
                catch { }
            }
            // With no presentation process there is nothing to match windows against, so
            // enumeration is skipped.
            if (pids.Count == 0) return IntPtr.Zero;
            IntPtr best = IntPtr.Zero;
            IntPtr fallback = IntPtr.Zero;
            // Returning true keeps EnumWindows going and false stops it, so enumeration ends at
            // the first visible fullscreen screenClass window owned by one of the collected pids.
            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd)) return true;
                uint pid; GetWindowThreadProcessId(hWnd, out pid);
                if (!pids.Contains(pid)) return true;
                if (!IsWindowFullscreen(hWnd)) return true; // 只认全屏放映，忽略编辑窗口
                var cls = new StringBuilder(64);
                GetClassName(hWnd, cls, cls.Capacity);
                if (string.Equals(cls.ToString(), "screenClass", StringComparison.OrdinalIgnoreCase))
                {
                    best = hWnd;
                    return false;
                }
                // 记录回退，继续找 screenClass
                if (fallback == IntPtr.Zero) fallback = hWnd;
                return true;
            }, IntPtr.Zero);
            // A screenClass window wins even if a fallback window was enumerated before it.
            return best != IntPtr.Zero ? best : fallback;
        }

        /// <summary>翻页/定位/退出放映。页码为“当前页码”，与控制台显示的页码一致。</summary>
        public bool SlideShowControl(string action, int page, out string error)
        {
            error = null;
            // 主持人模式：不走 PowerPoint COM，直接给放映窗口发按键（PowerPoint / WPS 都支持）
            if (LoadPresenterMode() == 1)
                return SendPresenterKeys(action, page, out error);
            string err = null;
            var ok = false;
            // Waits at most 1000 ms for previewExportLock and then reports busy instead of
            // blocking the caller.
            if (!System.Threading.Monitor.TryEnter(previewExportLock, 1000))
            {
                error = "预览正在生成，请稍后再试";
                return false;
            }
            try
            {
                // COM work runs on its own STA thread and the caller blocks on Join, so err and ok
                // are fully written before they are read after the finally.
                var t = new System.Threading.Thread(() =>
                {
                    object app = null, shows = null, active = null, view = null;
                    try
                    {
                        // ProgIDs are tried in a fixed order, PowerPoint first and then the two
                        // WPS ProgIDs; the first one that resolves is used.
                        try { app = Marshal.GetActiveObject("PowerPoint.Application"); } catch { }
                        if (app == null) try { app = Marshal.GetActiveObject("KWPP.Application"); } catch { }
                        if (app == null) try { app = Marshal.GetActiveObject("WPP.Application"); } catch { }
                        if (app == null)
                        {
                            err = "未检测到正在运行的 PowerPoint 或 WPS 演示";
                            return;
                        }

                        // Only the first slideshow window is driven; COM collections here are
                        // 1-based, hence index 1.
                        shows = ((dynamic)app).SlideShowWindows;
                        if (shows == null || (int)((dynamic)shows).Count < 1)
                        {
                            err = "当前没有全屏放映";
                            return;
                        }
                        active = ((dynamic)shows)[1];
                        view = ((dynamic)active).View;
                        switch (action)
                        {
                            case "next":
                                ((dynamic)view).Next();
                                break;
                            case "prev":
                                ((dynamic)view).Previous();
                                break;
                            case "goto":
                                // Only the lower bound is checked; any exception the application
                                // raises for a page past the end becomes err through the catch
                                // below.
                                if (page < 1) { err = "页码无效"; return; }
                                ((dynamic)view).GotoSlide(page, true);
                                break;
                            case "end":
                                ((dynamic)view).Exit();
                                break;
                            default:
                                err = "未知操作";
                                return;
                        }
                        // ok is set only after the action call returns without throwing, so every
                        // early return or exception leaves it false.
                        ok = true;
                    }
                    catch (Exception ex)
                    {
                        err = "操作失败：" + ex.Message;
                    }
                    finally
                    {
                        // Released innermost first, in reverse order of acquisition; being in
                        // finally, this also runs on the early returns above.
                        ReleaseComObject(view);
                        ReleaseComObject(active);
                        ReleaseComObject(shows);
                        ReleaseComObject(app);
                    }
                });
                // A background thread does not keep the process alive if shutdown happens while it
                // waits on COM.
                t.IsBackground = true;
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                t.Join();
            }
            finally
            {
                // Released in finally so a failure to create or start the thread cannot leave the
                // lock held.
                System.Threading.Monitor.Exit(previewExportLock);
            }
            error = err;
            return ok;
        }

        static int LoadPresenterMode()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    var v = k?.GetValue(RegKeyPresenterMode);
                    // Only an integer value exactly 1 counts; a missing key, another value,
                    // another type or a registry error all yield 0.
                    if (v is int m && m == 1) return 1;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Public entry point for the same registry read used internally by SlideShowControl.
        /// </summary>
        public int GetPresenterMode() { return LoadPresenterMode(); }

        public int GetPodiumMode()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    var v = k?.GetValue(RegKeyPodiumMode);
                    // Same rule as presenter mode: only an integer 1 gives 1, everything else 0.
                    if (v is int m && m == 1) return 1;
                }
            }
            catch { }
            return 0;
        }

        public void SetPodiumMode(int mode)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    // Any mode other than 1 is stored as 0, so the stored value is always 0 or 1;
                    // registry errors are swallowed and leave the old value.
                    k.SetValue(RegKeyPodiumMode, mode == 1 ? 1 : 0);
                }
            }
            catch { }
        }

        /// <summary>主持人（阅读器）模式开关：0 = 走 COM 控制 PowerPoint/WPS（推荐）；1 = 不用 COM，改发按键。</summary>
        public void SetPresenterMode(int mode)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    // Normalised the same way as podium mode; SlideShowControl sees the new value
                    // on its next call.
                    k.SetValue(RegKeyPresenterMode, mode == 1 ? 1 : 0);
                }
            }
            catch { }
        }

        static void PressVirtualKey(byte vk)
        {
            // Key down, a 20 ms pause, then key up; keybd_event injects system input, so the key
            // reaches whichever window has focus at that moment.
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            System.Threading.Thread.Sleep(20);
            keybd_event(vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>主持人模式：不通过 COM，给前台的放映窗口发送翻页/定位/退出按键。</summary>
        static bool SendPresenterKeys(string action, int page, out string error)
        {
            error = null;
            string procName = "";
            try
            {
                uint pid;
                // A failure here leaves procName empty, and that empty name is what MatchesAny
                // then checks against SlideReadableProcs.
                GetWindowThreadProcessId(GetForegroundWindow(), out pid);
                procName = Process.GetProcessById((int)pid).ProcessName;
            }
            catch { }
            // Keys are sent only when the foreground process matches, because they would otherwise
            // land in whatever application is in front.
            if (!MatchesAny(procName, SlideReadableProcs))
            {
                error = "请先把放映窗口切到前台";
                return false;
            }
            switch (action)
            {
                case "next":
                    PressVirtualKey(0x22); // Page Down
                    break;
                case "prev":
                    PressVirtualKey(0x21); // Page Up
                    break;
                case "goto":
                    if (page < 1) { error = "页码无效"; return false; }
                    // 输入页码数字后回车跳转
                    foreach (var ch in page.ToString())
                    {
                        PressVirtualKey((byte)ch);
                        System.Threading.Thread.Sleep(30);
                    }
                    PressVirtualKey(0x0D); // Enter
                    break;
                case "end":
                    PressVirtualKey(0x1B); // Esc
                    break;
                default:
                    error = "未知操作";
                    return false;
            }
            // True means the keys were sent, not that the slideshow confirmed the move; no upper
            // page bound is checked.
            return true;
        }

        /// <summary>前台窗口的进程与标题，放映时附页数；没有前台窗口时为空。</summary>
        public string GetForegroundAppInfo()
        {
            IntPtr hwnd = GetForegroundWindow();
            // An empty string, not null, signals that no window is in the foreground.
            if (hwnd == IntPtr.Zero) return "";
            var title = new StringBuilder(512);
            // The 512-char buffer includes the terminator, so titles are cut to 511 characters.
            GetWindowText(hwnd, title, title.Capacity);
            string info = GetWindowProcessName(hwnd) + " - " + title;
            // Read once into a local so the emptiness check and the concatenation see the same
            // value.
            string slideInfo = lastSlideInfo;
            return string.IsNullOrEmpty(slideInfo) ? info : info + "  页数：" + slideInfo;
        }

        /// <summary>退出正在运行的演示程序：优先 PowerPoint，其次 WPS 演示的两个 ProgID。</summary>
        public void CloseSlideShowApp()
        {
            // Tries each ProgID in turn; a failed lookup or Quit falls through to the next, and
            // the first successful Quit returns, with finally releasing the object on every path.
            foreach (string progId in new[] { "PowerPoint.Application", "KWPP.Application", "WPP.Application" })
            {
                object app = null;
                try
                {
                    app = Marshal.GetActiveObject(progId);
                    if (app == null) continue;
                    ((dynamic)app).Quit();
                    return;
                }
                catch { }
                finally
                {
                    ReleaseComObject(app);
                }
            }
        }

        public bool IsSlideShowPresenting()
        {
            IntPtr fg;
            // Only the kind matters here; the window handle from the out parameter is discarded.
            return DetectFullscreenKind(out fg) == FullscreenKind.SlideShow;
        }

        public List<PresentationAppInfo> GetPresentationApps()
        {
            var list = new List<PresentationAppInfo>();
            CollectPresentationApps(list, "powerpnt", "powerpoint", "Microsoft PowerPoint", null);
            // wpp processes are taken as presentations outright, while wps processes also host
            // other document types, so only windows whose titles pass TitleLooksLikePresentation
            // are kept.
            CollectPresentationApps(list, "wpp", "wps", "WPS 演示", null);
            // wps 进程只收标题像演示文稿的窗口
            CollectPresentationApps(list, "wps", "wps", "WPS 演示", TitleLooksLikePresentation);
            return list;
        }

        public bool IsWebServerRunning()
        {
            // False before the server object exists, not only when it has stopped.
            return webServer != null && webServer.IsRunning;
        }

        public int GetWebServerPort()
        {
            return webPort;
        }

        static bool TitleLooksLikePresentation(string title)
        {
            // Null or empty titles never match; otherwise any presentationExtensions entry matches
            // case-insensitively, or either Chinese keyword matches exactly.
            if (string.IsNullOrEmpty(title)) return false;
            foreach (var ext in presentationExtensions)
            {
                if (title.IndexOf(ext, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return title.IndexOf("演示文稿", StringComparison.Ordinal) >= 0
                   || title.IndexOf("幻灯片", StringComparison.Ordinal) >= 0;
        }

        static void CollectPresentationApps(List<PresentationAppInfo> list, string processName, string kind, string displayName, Func<string, bool> titleFilter)
        {
            Process[] procs;
            try
            {
                // If the process lookup fails the list is left untouched rather than partly
                // filled.
                procs = Process.GetProcessesByName(processName);
            }
            catch
            {
                return;
            }

            foreach (var p in procs)
            {
                try
                {
                    // Processes without a main window are skipped; the finally still disposes
                    // them.
                    if (p.MainWindowHandle == IntPtr.Zero)
                        continue;
                    var title = p.MainWindowTitle;
                    if (titleFilter != null && !titleFilter(title))
                        continue;
                    list.Add(new PresentationAppInfo
                    {
                        ProcessId = p.Id,
                        Kind = kind,
                        Name = displayName,
                        Title = string.IsNullOrEmpty(title) ? displayName : title
                    });
                }
                catch { }
                finally
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>返回当前播放页（1基），0 表示无法读取。监控线程缓存，直接读缓存以避免阻塞 UI 跨线程。</summary>
        public int GetCurrentSlideIndex()
        {
            var cached = lastSlideIndex;
            // A positive cached value is returned without any COM call; only 0 or less falls
            // through to live COM.
            if (cached > 0) return cached;
            // Zero timeout: if the lock is held the method returns 0 at once instead of waiting.
            if (!System.Threading.Monitor.TryEnter(previewExportLock)) return 0;
            try
            {
                int result = 0;
                var t = new System.Threading.Thread(() =>
                {
                    object app = null, shows = null, active = null, view = null, slide = null;
                    try
                    {
                        try { app = Marshal.GetActiveObject("PowerPoint.Application"); } catch { }
                        if (app == null) try { app = Marshal.GetActiveObject("KWPP.Application"); } catch { }
                        if (app == null) try { app = Marshal.GetActiveObject("WPP.Application"); } catch { }
                        if (app == null) return;
                        shows = ((dynamic)app).SlideShowWindows;
                        if (shows == null || (int)((dynamic)shows).Count < 1) return;
                        active = ((dynamic)shows)[1];
                        view = ((dynamic)active).View;
                        slide = ((dynamic)view).Slide;
                        // Any failure along the COM chain is swallowed and leaves result at 0, the
                        // documented "unreadable" value.
                        result = (int)((dynamic)slide).SlideIndex;
                    }
                    catch { }
                    finally
                    {
                        ReleaseComObject(slide);
                        ReleaseComObject(view);
                        ReleaseComObject(active);
                        ReleaseComObject(shows);
                        ReleaseComObject(app);
                    }
                });
                t.IsBackground = true;
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                t.Join();
                // Safe to read only because Join has already waited for the worker to finish
                // writing result.
                return result;
            }
            finally
            {
                System.Threading.Monitor.Exit(previewExportLock);
            }
        }

        /// <summary>生成预览图后，把进度与每一页分别回调给页面，实现渐进式加载。</summary>
        public void StreamPresentationPreview(Action<PreviewProgress> onStart, Action<int, string> onPage, Action<string> onError)
        {
            // Atomically flips the flag from 0 to 1; a concurrent second caller sees 1, gets the
            // busy message through onError and returns without starting a thread.
            if (System.Threading.Interlocked.CompareExchange(ref previewExportActive, 1, 0) != 0)
            {
                onError?.Invoke("预览正在生成，请稍后再试");
                return;
            }
            try
            {
                var t = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Export runs on an STA thread while the caller blocks on Join; any
                        // exception is reported through onError with a failure prefix instead of
                        // escaping.
                        ExportPresentationSlides(onStart, onPage, onError);
                    }
                    catch (Exception ex)
                    {
                        onError?.Invoke("生成预览失败：" + ex.Message);
                    }
                });
                t.IsBackground = true;
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                t.Join();
            }
            finally
            {
                // 线程退出（含异常）后必定复位，避免「预览生成中」永远卡死
                System.Threading.Volatile.Write(ref previewExportActive, 0);
            }
        }
    }
}
