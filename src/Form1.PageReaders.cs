/*
 * Reads the current PowerPoint slide position through COM automation and shows it, together with
 * the countdown state, in the form's tooltip. The two TryGetPptSlideInfo readers attach to the
 * active PowerPoint application, one late-bound and one strongly typed, and read only the first
 * slide show window. Both return text such as "3/12" or null, and share cachedTotalSlides so the
 * slide total is fetched once. Retryable COM rejections set comCallRejected instead of
 * propagating. GetRunningComObjects gathers running COM objects by moniker name,
 * ReadPageFromAppWindows scans every show window of a given application object, and
 * UpdateSlideToolTip formats lastSlideInfo plus timer fields into the tooltip text.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace _quateVel
{
    public partial class Form1 : Form
    {

        #region ROT / GetRunningObjectTable

        // 通过 ROT 枚举 COM 单例对象：
        private static List<object> GetRunningComObjects(string monikerNamePart)
        {
            // Collects every object in the running object table whose moniker display name
            // contains monikerNamePart, ignoring case; if enumeration fails partway, the objects
            // found so far are still returned.
            List<object> results = new List<object>();
            IRunningObjectTable rot = null;
            IEnumMoniker mon = null;
            IBindCtx ctx = null;
            try
            {
                GetRunningObjectTable(0, out rot);
                CreateBindCtx(0, out ctx);
                rot.EnumRunning(out mon);

                IMoniker[] monikers = new IMoniker[1];
                // Next returns 0 only while it filled the one-slot array, so the loop ends when
                // the enumeration is exhausted.
                while (mon.Next(1, monikers, IntPtr.Zero) == 0)
                {
                    IMoniker m = monikers[0];
                    try
                    {
                        string display = null;
                        // A moniker whose display name cannot be read is skipped rather than
                        // ending the enumeration.
                        try { m.GetDisplayName(ctx, null, out display); } catch { }
                        if (display == null || display.IndexOf(monikerNamePart, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        object obj = null;
                        try { rot.GetObject(m, out obj); } catch { }
                        if (obj != null) results.Add(obj);
                    }
                    finally
                    {
                        // Runs on every path, including the continue above, so each enumerated
                        // moniker is released once.
                        ReleaseComObject(m);
                    }
                }
            }
            catch
            {
                // 枚举失败时返回已收集到的内容
            }
            finally
            {
                ReleaseComObject(mon);
                ReleaseComObject(ctx);
                ReleaseComObject(rot);
            }
            return results;
        }

        // 判断是否为“调用被拒绝/稍后重试”这类可重试错误。
        private static bool IsRetryableComError(Exception ex)
        {
            // Only these two HRESULTs count as retryable; any other exception, including a non-COM
            // one, yields false and callers simply return null.
            COMException ce = ex as COMException;
            return ce != null
                && (ce.HResult == unchecked((int)0x80010001)   // RPC_E_CALL_REJECTED
                    || ce.HResult == unchecked((int)0x8001010A)); // RPC_E_SERVERCALL_RETRYLATER
        }

        // 动态（后期绑定）方式读取页码
        private string TryGetPptSlideInfoDynamic()
        {
            object app = null, windows = null, sw = null, view = null, slide = null, presentation = null;
            try
            {
                // GetActiveObject throws when no PowerPoint instance is registered; swallowing it
                // turns that case into a null result.
                try
                {
                    app = System.Runtime.InteropServices.Marshal.GetActiveObject("PowerPoint.Application");
                }
                catch
                {
                    // 忽略异常
                }

                if (app == null) return null;

                windows = ((dynamic)app).SlideShowWindows;
                if (windows == null || (int)((dynamic)windows).Count < 1) return null;

                // COM collections are 1-based, so this is the first slide show window; any others
                // are ignored here.
                sw = ((dynamic)windows)[1];
                view = ((dynamic)sw).View;

                int pos = 0;
                // CurrentShowPosition can throw or report 0, for example outside a running show,
                // so Slide.SlideIndex is the fallback.
                try { pos = (int)((dynamic)view).CurrentShowPosition; } catch { }
                if (pos <= 0)
                {
                    try
                    {
                        slide = ((dynamic)view).Slide;
                        pos = (int)((dynamic)slide).SlideIndex;
                    }
                    catch { }
                }
                if (pos <= 0) return null;

                // The total is read only while cachedTotalSlides is null, so later calls reuse the
                // first count. For example, position 3 with a cached 12 returns "3/12".
                if (cachedTotalSlides == null)
                {
                    presentation = ((dynamic)sw).Presentation;
                    cachedTotalSlides = (int)((dynamic)presentation).Slides.Count;
                }

                return pos + "/" + cachedTotalSlides;
            }
            catch (Exception ex)
            {
                // A busy PowerPoint is recorded in comCallRejected so the caller can tell a
                // rejected call apart from no show running.
                if (IsRetryableComError(ex)) comCallRejected = true;
                return null;
            }
            finally
            {
                ReleaseComObject(slide);
                ReleaseComObject(presentation);
                ReleaseComObject(view);
                ReleaseComObject(sw);
                ReleaseComObject(windows);
                ReleaseComObject(app);
            }
        }

        #endregion

        // 从一个 casted (强类型) Application 读取页码
        private string TryGetPptSlideInfoStrong()
        {
            PowerPoint.Application app = null;
            PowerPoint.SlideShowWindows windows = null;
            PowerPoint.SlideShowWindow sw = null;
            PowerPoint.SlideShowView view = null;
            PowerPoint.Slide slide = null;
            PowerPoint.Presentation presentation = null;

            try
            {
                // Unlike the late-bound reader, a GetActiveObject failure here goes to the outer
                // catch; the cast yields null if the object is not the interop type.
                app = System.Runtime.InteropServices.Marshal.GetActiveObject("PowerPoint.Application") as PowerPoint.Application;
                if (app == null) return null;

                windows = app.SlideShowWindows;
                if (windows == null || windows.Count < 1) return null;

                sw = windows[1];
                view = sw.View;

                int pos = 0;
                try { pos = view.CurrentShowPosition; } catch { }
                if (pos <= 0)
                {
                    // No inner try here, so a failing Slide read ends the method through the outer
                    // catch with null.
                    slide = view.Slide;
                    if (slide == null) return null;
                    pos = slide.SlideIndex;
                }
                if (pos <= 0) return null;

                if (cachedTotalSlides == null)
                {
                    presentation = sw.Presentation;
                    cachedTotalSlides = (int)presentation.Slides.Count;
                }

                return pos + "/" + cachedTotalSlides;
            }
            catch (Exception ex)
            {
                if (IsRetryableComError(ex)) comCallRejected = true;
                return null;
            }
            finally
            {
                // Released in roughly reverse order of acquisition, skipping objects that were
                // never obtained.
                if (presentation != null) Marshal.ReleaseComObject(presentation);
                if (slide != null) Marshal.ReleaseComObject(slide);
                if (view != null) Marshal.ReleaseComObject(view);
                if (sw != null) Marshal.ReleaseComObject(sw);
                if (windows != null) Marshal.ReleaseComObject(windows);
                if (app != null) Marshal.ReleaseComObject(app);
            }
        }

        // 根据当前运行状态更新窗口提示
        private void UpdateSlideToolTip()
        {
            // With the tooltip disabled, the text is cleared rather than left stale.
            if (!tooltipEnabled)
            {
                slideToolTip.SetToolTip(this, null);
                return;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("状态：").Append(isCountingDown ? "运行中" : "已暂停");
            sb.Append("\n剩余：").Append(FormatTime(remainingSeconds)).Append(" / 总时长：").Append(FormatTime(totalSeconds));
            if (totalSeconds > 0)
            {
                // Negative remaining time is clamped to 0. For example, 90 s left of 600 gives
                // 15%.
                int pct = (int)Math.Round(Math.Max(0, remainingSeconds) * 100.0 / totalSeconds);
                sb.Append("（").Append(pct).Append("%）");
            }

            if (!string.IsNullOrEmpty(lastSlideInfo))
            {
                sb.Append("\n\n页数：").Append(lastSlideInfo);
                // 显示当前页除法占比
                string[] p = lastSlideInfo.Split('/');
                int cur, tot;
                if (p.Length == 2 && int.TryParse(p[0], out cur) && int.TryParse(p[1], out tot) && tot > 0)
                {
                    sb.Append("（").Append(Math.Round(cur * 100.0 / tot)).Append("%）");
                }
            }
            slideToolTip.SetToolTip(this, sb.ToString());
        }

        private void ClearSlideInfo()
        {
            lastSlideInfo = null;
            lastSlideIndex = 0;
            // MinValue marks that no page reading has been taken since the reset.
            lastPageInfoTime = DateTime.MinValue;
            UpdateSlideToolTip();
        }

        // 从某个放映窗口值对象尝试读取当前页码。读取成功返回页码字符串，否则返回 null
        private string ReadPageFromAppWindows(object app, IntPtr fullscreenHwnd)
        {
            object windows = null;
            try
            {
                // Any failure reading the collection or its count ends in the outer catch and
                // returns null.
                windows = ((dynamic)app).SlideShowWindows;
                int count = (int)((dynamic)windows).Count;
                for (int i = 1; i <= count; i++)
                {
                    object w = null;
                    try
                    {
                        w = ((dynamic)windows)[i];

                        // 如果放映页是全屏放映窗口，则用句柄匹配这个放映窗口:
                        if (fullscreenHwnd != IntPtr.Zero)
                        {
                            int hwnd = 0;
                            try { hwnd = (int)((dynamic)w).HWND; } catch { }
                            if (hwnd != 0 && new IntPtr(hwnd) != fullscreenHwnd) continue;
                        }

                        // The first window that yields a page string wins, and later windows are
                        // not read.
                        string info = ReadPageFromSlideShowWindow(w);
                        if (info != null) return info;
                    }
                    catch (Exception ex)
                    {
                        // An error on one window is recorded but does not stop the scan of the
                        // remaining windows.
                        if (IsRetryableComError(ex)) comCallRejected = true;
                    }
                    finally
                    {
                        // Each window is released even when it was skipped or its read threw.
                        ReleaseComObject(w);
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsRetryableComError(ex)) comCallRejected = true;
            }
            finally
            {
                ReleaseComObject(windows);
            }
            return null;
        }
    }
}
