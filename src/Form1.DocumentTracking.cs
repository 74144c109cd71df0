/*
 * Identifies which presentation is currently in a slideshow so that a caller can tell when the
 * user moves to a different deck or process. Two diagnostic probes attach to a running PowerPoint
 * or WPS instance through GetActiveObject and return a readable status string. TrackSmartDocument
 * builds a key from the presentation's full name or from the window's process id, then compares it
 * with the stored smartDocKey and smartDocProcessId. TryGetSlideShowPresentationName throttles the
 * COM lookups and returns cachedPresentationName whenever it skips a query. Each COM reference
 * obtained here is released in a finally block.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace _quateVel
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// 诊断：检查 PowerPoint COM 连通性（SlideShowWindows.Count），
        /// 并通过 dynamic 读取放映窗口的文档、窗口句柄、当前页、SlideIndex 与总页数。
        /// </summary>
        private static string ProbePowerPointCom()
        {
            object app = null;
            try
            {
                app = Marshal.GetActiveObject("PowerPoint.Application");
            }
            catch (Exception ex)
            {
                // No COM object was obtained at this point, so returning here leaves nothing to
                // release.
                return "连接失败 " + DescribeComError(ex);
            }

            try
            {
                dynamic pa = app;
                // Count is read through late binding, and any failure here is reported by the
                // outer catch as "读取失败".
                int n = (int)pa.SlideShowWindows.Count;
                string extra = "";
                if (n > 0)
                {
                    // COM collections are 1-based, so index 1 is the first slideshow window, and
                    // only that window is inspected even when n is greater than 1.
                    dynamic w = pa.SlideShowWindows[1];
                    try
                    {
                        // Each property read has its own try, so a failing read appends its error
                        // text and the remaining reads still run.
                        try
                        {
                            extra += " 文档=" + (string)w.Presentation.FullName;
                        }
                        catch (Exception erEx)
                        {
                            extra += " 取文档失败=" + DescribeComError(erEx);
                        }
                        try
                        {
                            // The window handle is formatted as hexadecimal, and a failure here
                            // adds nothing to the output.
                            extra += " 放映窗口=0x" + ((IntPtr)w.HWND).ToString("X");
                        }
                        catch
                        {
                        }

                        // These are declared outside the try so that the finally can release
                        // whichever of them were assigned.
                        object viewOut = null;
                        object slideOut = null;
                        object preOut = null;
                        try
                        {
                            try
                            {
                                viewOut = w.View;
                                extra += " View=OK";
                            }
                            catch (Exception viewEx)
                            {
                                extra += " 取View失败=" + DescribeComError(viewEx);
                            }

                            if (viewOut != null)
                            {
                                try
                                {
                                    // Both the show position and Slide.SlideIndex are reported so
                                    // the two page numbers can be compared side by side.
                                    extra += " 当前页=" + (int)((dynamic)viewOut).CurrentShowPosition;
                                }
                                catch (Exception pgEx)
                                {
                                    extra += " 取当前页失败=" + DescribeComError(pgEx);
                                }
                                try
                                {
                                    slideOut = ((dynamic)viewOut).Slide;
                                    extra += " Slide.SlideIndex=" + (int)((dynamic)slideOut).SlideIndex;
                                }
                                catch (Exception sldEx)
                                {
                                    extra += " 取Slide失败=" + DescribeComError(sldEx);
                                }
                            }

                            try
                            {
                                preOut = w.Presentation;
                                extra += " 总页数=" + (int)((dynamic)preOut).Slides.Count;
                            }
                            catch (Exception countEx)
                            {
                                extra += " 取总页数失败=" + DescribeComError(countEx);
                            }
                        }
                        finally
                        {
                            // Child objects are released before viewOut, and w is released only
                            // after all of them.
                            ReleaseComObject(slideOut);
                            ReleaseComObject(preOut);
                            ReleaseComObject(viewOut);
                        }
                    }
                    finally
                    {
                        ReleaseComObject((object)w);
                    }
                }

                // With no slideshow running, n is 0, extra stays empty, and the result is "连接成功
                // SlideShowWindows.Count=0".
                return "连接成功 SlideShowWindows.Count=" + n + extra;
            }
            catch (Exception ex)
            {
                return "读取失败 " + DescribeComError(ex);
            }
            finally
            {
                ReleaseComObject(app);
            }
        }

        private static string ProbeWpsCom()
        {
            // The ProgIDs are tried in order, and the first one that resolves decides the result.
            string[] progIds = new string[] { "KWPP.Application", "WPP.Application" };
            foreach (string progId in progIds)
            {
                object app = null;
                try
                {
                    app = Marshal.GetActiveObject(progId);
                }
                catch
                {
                    // This ProgID is not running, so the loop moves on to the next one.
                    continue;
                }
                try
                {
                    dynamic p = app;
                    int n = (int)p.SlideShowWindows.Count;
                    // The method returns on the first ProgID that attaches, even if its Count is
                    // 0, and the finally still releases app first.
                    return progId + " 连接成功 SlideShowWindows.Count=" + n;
                }
                catch (Exception ex)
                {
                    return progId + " 读取失败 " + DescribeComError(ex);
                }
                finally
                {
                    ReleaseComObject(app);
                }
            }
            // This is reached only when neither ProgID resolves.
            return "连接失败";
        }

        /// <summary>
        /// 记录当前放映的文档（优先用演示文稿全名，否则用进程号）；
        /// 切换到另一文档或另一进程时返回 true。
        /// </summary>
        private bool TrackSmartDocument(FullscreenKind kind, IntPtr hwnd)
        {
            int pid = 0;
            if (hwnd != IntPtr.Zero)
            {
                GetWindowThreadProcessId(hwnd, out uint pidOut);
                pid = (int)pidOut;
            }

            string docKey = null;
            // The presentation name is looked up only for slideshows, and every other kind relies
            // on the process id.
            if (kind == FullscreenKind.SlideShow)
            {
                string presentationName = TryGetSlideShowPresentationName();
                if (!string.IsNullOrEmpty(presentationName))
                {
                    // The name is lower-cased, which together with the case-insensitive compare
                    // below keeps a difference in path case from counting as a new document.
                    docKey = "ppt:" + presentationName.ToLowerInvariant();
                }
            }
            if (docKey == null && pid != 0)
            {
                docKey = "pid:" + pid;
            }
            if (docKey == null)
            {
                // When there is no key, the method returns false and the stored state is left
                // untouched.
                return false;
            }

            bool isNewDoc = false;
            // The first document recorded is never reported as new.
            if (smartDocKey == null)
            {
                smartDocKey = docKey;
            }
            else if (!string.Equals(smartDocKey, docKey, StringComparison.OrdinalIgnoreCase))
            {
                // A pid key can stand for the same document as a name key, for example after one
                // name lookup fails, so in that case only a change of process counts. With a
                // stored key of "ppt:c:\a.pptx" and pid 1200, a new key of "pid:1200" gives false,
                // while "pid:3400" gives true.
                bool sameByPidFallback =
                    smartDocKey.StartsWith("pid:", StringComparison.Ordinal) ||
                    docKey.StartsWith("pid:", StringComparison.Ordinal);
                if (!sameByPidFallback)
                {
                    isNewDoc = true;
                }
                else if (pid != 0 && smartDocProcessId != 0 && pid != smartDocProcessId)
                {
                    isNewDoc = true;
                }
                // The key is replaced even when the document is not new, so the next comparison
                // uses its latest form.
                smartDocKey = docKey;
            }
            // A zero pid keeps the last known process id.
            if (pid != 0)
            {
                smartDocProcessId = pid;
            }
            return isNewDoc;
        }

        private static bool IsProcessAlive(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    return !p.HasExited;
                }
            }
            catch
            {
                // Any exception, such as there being no process with this id, is treated as not
                // alive.
                return false;
            }
        }

        private string TryGetSlideShowPresentationName()
        {
            DateTime now = DateTime.UtcNow;
            // The three checks below each return the cached name without making a COM call.
            if (now < nameBackoffUntil)
            {
                return cachedPresentationName;
            }
            // For example, a call 400 ms after the last sample returns the cached name.
            if ((now - lastNameSampleTime).TotalMilliseconds < 1000.0)
            {
                return cachedPresentationName;
            }
            // This does not wait: if previewExportLock is held elsewhere, the sample is skipped.
            if (!Monitor.TryEnter(previewExportLock))
            {
                return cachedPresentationName;
            }
            try
            {
                // The timestamp is set before the lookup, so failed lookups are also limited to
                // one per second.
                lastNameSampleTime = now;
                // Once the typed reader fails and the dynamic reader succeeds, pptStrongUnreliable
                // is set, and later samples go straight to the dynamic reader.
                string name = pptStrongUnreliable ? null : TryGetPptPresentationFullName();
                if (string.IsNullOrEmpty(name))
                {
                    name = TryGetPptPresentationFullNameDynamic();
                    if (!string.IsNullOrEmpty(name))
                    {
                        pptStrongUnreliable = true;
                    }
                }
                if (string.IsNullOrEmpty(name))
                {
                    name = TryGetWpsPresentationFullName("KWPP.Application");
                }
                if (string.IsNullOrEmpty(name))
                {
                    name = TryGetWpsPresentationFullName("WPP.Application");
                }
                if (string.IsNullOrEmpty(name))
                {
                    // On the third consecutive failure a 3-second backoff starts. Because the
                    // count is reset only on success, each later failure renews that backoff.
                    nameFailCount++;
                    if (nameFailCount >= 3)
                    {
                        nameBackoffUntil = DateTime.UtcNow.AddSeconds(3);
                    }
                    // On failure the previous cached name is returned, which may belong to an
                    // earlier document.
                    return cachedPresentationName;
                }
                nameFailCount = 0;
                cachedPresentationName = name;
                return name;
            }
            finally
            {
                Monitor.Exit(previewExportLock);
            }
        }

        private string TryGetPptPresentationFullName()
        {
            // Each intermediate object is held in its own variable so the finally can release all
            // of them.
            Microsoft.Office.Interop.PowerPoint.Application app = null;
            Microsoft.Office.Interop.PowerPoint.SlideShowWindows wins = null;
            Microsoft.Office.Interop.PowerPoint.SlideShowWindow win = null;
            Microsoft.Office.Interop.PowerPoint.Presentation pres = null;
            try
            {
                // If PowerPoint is not running, GetActiveObject throws and the catch returns null.
                // If the object is not this interface, the as cast gives null.
                app = Marshal.GetActiveObject("PowerPoint.Application")
                    as Microsoft.Office.Interop.PowerPoint.Application;
                if (app == null)
                {
                    return null;
                }
                wins = app.SlideShowWindows;
                if (wins == null || wins.Count < 1)
                {
                    return null;
                }
                win = wins[1];
                pres = win.Presentation;
                // FullName is read before the finally releases pres.
                return pres != null ? pres.FullName : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // References are released in the reverse order from how they were acquired.
                if (pres != null)
                {
                    Marshal.ReleaseComObject(pres);
                }
                if (win != null)
                {
                    Marshal.ReleaseComObject(win);
                }
                if (wins != null)
                {
                    Marshal.ReleaseComObject(wins);
                }
                if (app != null)
                {
                    Marshal.ReleaseComObject(app);
                }
            }
        }
    }
}
