/*
 * Reads the current slide position of a running slide show, as "page/total" or just "page", by
 * driving the presentation program that owns a fullscreen window through COM automation.
 * ReadPageInfoThrottled is the entry point. It rate-limits sampling, retries once after a rejected
 * COM call, and backs off after repeated failures. GetSlidePageInfo then picks the WPS or
 * PowerPoint chain by process name, and each chain tries its sources in turn until one returns
 * text. Shared fields carry the sample times, failure counts, the cached slide total and the flag
 * that skips the strong PowerPoint path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace _quateVel
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns the full path of the presentation in the first slide-show window of the active
        /// PowerPoint instance. It returns null when no instance is registered, no show is open, or
        /// any call throws.
        /// </summary>
        private string TryGetPptPresentationFullNameDynamic()
        {
            object app = null;
            object showWindows = null;
            object showWindow = null;
            object presentation = null;
            try
            {
                try
                {
                    // GetActiveObject throws when nothing is registered, and swallowing that turns
                    // the case into the null check below.
                    app = Marshal.GetActiveObject("PowerPoint.Application");
                }
                catch
                {
                }
                if (app == null)
                {
                    return null;
                }
                showWindows = ((dynamic)app).SlideShowWindows;
                if (showWindows == null || (int)((dynamic)showWindows).Count < 1)
                {
                    return null;
                }
                // COM collections here are indexed from 1, so index 1 is the first show window.
                showWindow = ((dynamic)showWindows)[1];
                presentation = ((dynamic)showWindow).Presentation;
                return (string)((dynamic)presentation).FullName;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Objects are released innermost first, the reverse of the order in which they
                // were obtained.
                ReleaseComObject(presentation);
                ReleaseComObject(showWindow);
                ReleaseComObject(showWindows);
                ReleaseComObject(app);
            }
        }

        /// <summary>
        /// Follows the same steps as TryGetPptPresentationFullNameDynamic, but against whatever
        /// ProgID the caller passes.
        /// </summary>
        private string TryGetWpsPresentationFullName(string progId)
        {
            object app = null;
            object showWindows = null;
            object showWindow = null;
            object presentation = null;
            try
            {
                try
                {
                    app = Marshal.GetActiveObject(progId);
                }
                catch
                {
                }
                if (app == null)
                {
                    return null;
                }
                showWindows = ((dynamic)app).SlideShowWindows;
                if (showWindows == null || (int)((dynamic)showWindows).Count < 1)
                {
                    return null;
                }
                showWindow = ((dynamic)showWindows)[1];
                presentation = ((dynamic)showWindow).Presentation;
                return (string)((dynamic)presentation).FullName;
            }
            catch
            {
                return null;
            }
            finally
            {
                ReleaseComObject(presentation);
                ReleaseComObject(showWindow);
                ReleaseComObject(showWindows);
                ReleaseComObject(app);
            }
        }

        /// <summary>
        /// Clears the timing, backoff and failure state for both page and name sampling, so the
        /// next read runs at once. It also re-enables the strong PowerPoint path. cachedTotalSlides
        /// is not cleared here.
        /// </summary>
        private void ResetComSampleState()
        {
            lastPageSampleTime = DateTime.MinValue;
            lastNameSampleTime = DateTime.MinValue;
            pageBackoffUntil = DateTime.MinValue;
            pageFailCount = 0;
            lastPageInfoTime = DateTime.MinValue;
            nameBackoffUntil = DateTime.MinValue;
            nameFailCount = 0;
            cachedPresentationName = null;
            pptStrongUnreliable = false;
        }

        /// <summary>
        /// Returns page text at most once per second. Three failed attempts in a row start a
        /// 3-second pause during which no COM call is made. For example, failures at 0, 1 and 2 s
        /// block reads until 5 s.
        /// </summary>
        private string ReadPageInfoThrottled(IntPtr fullscreenHwnd)
        {
            DateTime utcNow = DateTime.UtcNow;
            if (utcNow < pageBackoffUntil)
            {
                return null;
            }

            // Calls within 1000 ms of the last attempt also return null, so a null result means
            // either "too soon" or "failed".
            if ((utcNow - lastPageSampleTime).TotalMilliseconds < 1000.0)
            {
                return null;
            }

            // The time is stamped before the read, so a slow or failing attempt still counts
            // toward the interval.
            lastPageSampleTime = utcNow;
            string text = GetSlidePageInfo(fullscreenHwnd);
            // The readers set comCallRejected when the COM server turned a call away as retryable.
            // The retry gets a single 120 ms pause and a cleared flag.
            if (text == null && comCallRejected)
            {
                Thread.Sleep(120);
                comCallRejected = false;
                text = GetSlidePageInfo(fullscreenHwnd);
            }

            if (text == null)
            {
                // The retry belongs to the same attempt, so only its final result is counted.
                pageFailCount++;
                if (pageFailCount >= 3)
                {
                    // The count only resets on success, so every failure from the third onward
                    // pushes the backoff out again.
                    pageBackoffUntil = DateTime.UtcNow.AddSeconds(3.0);
                }
            }
            else
            {
                pageFailCount = 0;
            }

            return text;
        }

        /// <summary>
        /// A window owned by "wpp" goes to the WPS chain. Any other name, or null, goes to the
        /// PowerPoint chain. The flag is cleared first so that only this attempt's calls can set
        /// it.
        /// </summary>
        private string GetSlidePageInfo(IntPtr fullscreenHwnd)
        {
            comCallRejected = false;
            if (GetWindowProcessName(fullscreenHwnd) == "wpp")
            {
                return GetWpsSlideInfoRobust(fullscreenHwnd);
            }

            return GetPptSlideInfoRobust(fullscreenHwnd);
        }

        /// <summary>
        /// Tries four sources in order: the strong path, dynamic COM, the window's accessible
        /// object, and the running object table. Once any fallback succeeds, pptStrongUnreliable
        /// stays true until ResetComSampleState, so later samples skip the strong path.
        /// </summary>
        private string GetPptSlideInfoRobust(IntPtr fullscreenHwnd)
        {
            string text = !pptStrongUnreliable ? TryGetPptSlideInfoStrong() : null;
            if (text != null)
            {
                return text;
            }

            text = TryGetPptSlideInfoDynamic();
            if (text != null)
            {
                pptStrongUnreliable = true;
                return text;
            }

            text = TryGetSlideInfoByAccessible(fullscreenHwnd);
            if (text != null)
            {
                pptStrongUnreliable = true;
                return text;
            }

            text = TryGetPptSlideInfoFromRot(fullscreenHwnd);
            if (text != null)
            {
                pptStrongUnreliable = true;
                return text;
            }

            return null;
        }

        /// <summary>
        /// Tries the KWPP.Application ProgID, then WPP.Application, and finally scans the running
        /// object table.
        /// </summary>
        private string GetWpsSlideInfoRobust(IntPtr fullscreenHwnd)
        {
            string text = TryGetWpsSlideInfo("KWPP.Application");
            if (text != null)
            {
                return text;
            }

            text = TryGetWpsSlideInfo("WPP.Application");
            if (text != null)
            {
                return text;
            }

            return TryGetWpsSlideInfoFromRot(fullscreenHwnd);
        }

        /// <summary>
        /// Maps a window handle to the name of its owning process. It returns null for a zero
        /// handle or when the process lookup throws.
        /// </summary>
        private static string GetWindowProcessName(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                GetWindowThreadProcessId(hwnd, out var processId);
                using (Process process = Process.GetProcessById((int)processId))
                {
                    return process.ProcessName;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the current slide from a slide-show window's View. It prefers CurrentShowPosition
        /// and falls back to Slide.SlideIndex when that is missing or not positive. For example,
        /// position 4 of 12 slides gives "4/12", and gives "4" if the total can't be read.
        /// </summary>
        private string ReadPageFromSlideShowWindow(object ssWindow)
        {
            object view = null;
            object slide = null;
            object presentation = null;
            try
            {
                view = ((dynamic)ssWindow).View;
                int page = 0;
                try
                {
                    page = (int)((dynamic)view).CurrentShowPosition;
                }
                catch
                {
                }
                if (page <= 0)
                {
                    try
                    {
                        slide = ((dynamic)view).Slide;
                        page = (int)((dynamic)slide).SlideIndex;
                    }
                    catch
                    {
                    }
                }
                if (page <= 0)
                {
                    return null;
                }

                // The slide total is read once and then reused on later calls, since it stays set
                // until something assigns it again.
                if (!cachedTotalSlides.HasValue)
                {
                    try
                    {
                        presentation = ((dynamic)ssWindow).Presentation;
                        cachedTotalSlides = (int)((dynamic)presentation).Slides.Count;
                    }
                    catch
                    {
                    }
                }

                return cachedTotalSlides.HasValue ? $"{page}/{cachedTotalSlides}" : $"{page}";
            }
            catch (Exception ex)
            {
                // Only errors that IsRetryableComError accepts raise the retry flag; any other
                // error just yields null.
                if (IsRetryableComError(ex))
                {
                    comCallRejected = true;
                }

                return null;
            }
            finally
            {
                ReleaseComObject(slide);
                ReleaseComObject(presentation);
                ReleaseComObject(view);
            }
        }

        /// <summary>
        /// Requests the window's native object model as IDispatch through
        /// AccessibleObjectFromWindow with OBJID_NATIVEOM. A nonzero HRESULT or a null object gives
        /// null. Otherwise the object is read as a slide-show window.
        /// </summary>
        private string TryGetSlideInfoByAccessible(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return null;
            }

            object ppvObject = null;
            try
            {
                Guid riid = IID_IDispatch;
                if (AccessibleObjectFromWindow(hwnd, OBJID_NATIVEOM, ref riid, out ppvObject) != 0 || ppvObject == null)
                {
                    return null;
                }

                return ReadPageFromSlideShowWindow(ppvObject);
            }
            catch (Exception ex)
            {
                if (IsRetryableComError(ex))
                {
                    comCallRejected = true;
                }

                return null;
            }
            finally
            {
                ReleaseComObject(ppvObject);
            }
        }

        /// <summary>
        /// Walks the application objects that GetRunningComObjects lists for this name and returns
        /// the first text that ReadPageFromAppWindows produces for the fullscreen window. Every
        /// listed object is released, including ones never examined.
        /// </summary>
        private string TryGetPptSlideInfoFromRot(IntPtr fullscreenHwnd)
        {
            List<object> runningComObjects = GetRunningComObjects("powerpoint.application");
            try
            {
                foreach (object item in runningComObjects)
                {
                    string text = ReadPageFromAppWindows(item, fullscreenHwnd);
                    if (text != null)
                    {
                        return text;
                    }
                }

                return null;
            }
            finally
            {
                foreach (object item in runningComObjects)
                {
                    ReleaseComObject(item);
                }
            }
        }

        private string TryGetWpsSlideInfoFromRot(IntPtr fullscreenHwnd)
        {
            // Entries for both WPS names go into one list, so wpp.application objects are checked
            // before kwpp.application ones.
            List<object> runningComObjects = GetRunningComObjects("wpp.application");
            runningComObjects.AddRange(GetRunningComObjects("kwpp.application"));
            try
            {
                foreach (object item in runningComObjects)
                {
                    string text = ReadPageFromAppWindows(item, fullscreenHwnd);
                    if (text != null)
                    {
                        return text;
                    }
                }

                return null;
            }
            finally
            {
                foreach (object item in runningComObjects)
                {
                    ReleaseComObject(item);
                }
            }
        }
    }
}
