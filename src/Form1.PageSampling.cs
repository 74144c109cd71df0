using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace _quateVel
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private string TryGetPptPresentationFullNameDynamic()
        {
            object val = null;
            object val2 = null;
            object val3 = null;
            object val4 = null;
            try
            {
                try
                {
                    // GetActiveObject throws when no instance is registered. That case ends in a
                    // null return.
                    val = Marshal.GetActiveObject("PowerPoint.Application");
                }
                catch
                {
                }
                if (val == null)
                {
                    return null;
                }
                val2 = ((dynamic)val).SlideShowWindows;
                if (val2 == null || (int)((dynamic)val2).Count < 1)
                {
                    return null;
                }
                // COM collections are 1-based, so this is the first slide show window. Only that
                // window is read.
                val3 = ((dynamic)val2)[1];
                val4 = ((dynamic)val3).Presentation;
                return (string)((dynamic)val4).FullName;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Objects are released in reverse order of acquisition. All four are passed even
                // if the method returned before they were set.
                ReleaseComObject(val4);
                ReleaseComObject(val3);
                ReleaseComObject(val2);
                ReleaseComObject(val);
            }
        }

        private string TryGetWpsPresentationFullName(string progId)
        {
            object val = null;
            object val2 = null;
            object val3 = null;
            object val4 = null;
            try
            {
                try
                {
                    val = Marshal.GetActiveObject(progId);
                }
                catch
                {
                }
                if (val == null)
                {
                    return null;
                }
                val2 = ((dynamic)val).SlideShowWindows;
                if (val2 == null || (int)((dynamic)val2).Count < 1)
                {
                    return null;
                }
                val3 = ((dynamic)val2)[1];
                val4 = ((dynamic)val3).Presentation;
                return (string)((dynamic)val4).FullName;
            }
            catch
            {
                return null;
            }
            finally
            {
                ReleaseComObject(val4);
                ReleaseComObject(val3);
                ReleaseComObject(val2);
                ReleaseComObject(val);
            }
        }

        private void ResetComSampleState()
        {
            // MinValue puts both timers in the past, so the next call samples at once.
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

        private string ReadPageInfoThrottled(nint fullscreenHwnd)
        {
            DateTime utcNow = DateTime.UtcNow;
            // Backoff is checked first. While it runs, nothing is sampled and the one-second timer
            // is left unchanged.
            if (utcNow < pageBackoffUntil)
            {
                return null;
            }

            // Sampling is spaced at least one second apart. The timestamp is taken before the
            // read, so a failed read also counts toward the spacing.
            if ((utcNow - lastPageSampleTime).TotalMilliseconds < 1000.0)
            {
                return null;
            }

            lastPageSampleTime = utcNow;
            string text = GetSlidePageInfo(fullscreenHwnd);
            // A second try is made only when the first attempt hit a retryable COM error. Other
            // failures return null without waiting.
            if (text == null && comCallRejected)
            {
                Thread.Sleep(120);
                comCallRejected = false;
                text = GetSlidePageInfo(fullscreenHwnd);
            }

            if (text == null)
            {
                pageFailCount++;
                // The count is not reset when backoff starts. After three failures, each further
                // failure pushes the backoff out another three seconds until a read succeeds.
                if (pageFailCount >= 3)
                {
                    pageBackoffUntil = DateTime.UtcNow.AddSeconds(3.0);
                }
            }
            else
            {
                pageFailCount = 0;
            }

            return text;
        }

        private string GetSlidePageInfo(nint fullscreenHwnd)
        {
            // The flag is cleared here so that it reflects only the current attempt.
            comCallRejected = false;
            // ProcessName has no ".exe", so WPS shows up as "wpp". A null name, from a zero handle
            // or an exited process, falls through to the PowerPoint path.
            if (GetWindowProcessName(fullscreenHwnd) == "wpp")
            {
                return GetWpsSlideInfoRobust(fullscreenHwnd);
            }

            return GetPptSlideInfoRobust(fullscreenHwnd);
        }

        private string GetPptSlideInfoRobust(nint fullscreenHwnd)
        {
            // Once any fallback has succeeded, the strong path is skipped until
            // ResetComSampleState clears the flag.
            string text = ((!pptStrongUnreliable) ? TryGetPptSlideInfoStrong() : null);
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

        private string GetWpsSlideInfoRobust(nint fullscreenHwnd)
        {
            // The KWPP ProgID is tried before WPP. The running object table is the last resort.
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

        private static string GetWindowProcessName(nint hwnd)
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

        private string ReadPageFromSlideShowWindow(object ssWindow)
        {
            object val = null;
            object val2 = null;
            object val3 = null;
            try
            {
                val = ((dynamic)ssWindow).View;
                int num = 0;
                try
                {
                    // CurrentShowPosition is used first. If it throws or gives zero, the index of
                    // the shown slide is used instead.
                    num = (int)((dynamic)val).CurrentShowPosition;
                }
                catch
                {
                }
                if (num <= 0)
                {
                    try
                    {
                        val2 = ((dynamic)val).Slide;
                        num = (int)((dynamic)val2).SlideIndex;
                    }
                    catch
                    {
                    }
                }
                if (num <= 0)
                {
                    return null;
                }

                // The total is read only once and then reused. If it cannot be read, the result
                // has no total, so "3/12" becomes "3".
                if (!cachedTotalSlides.HasValue)
                {
                    try
                    {
                        val3 = ((dynamic)ssWindow).Presentation;
                        cachedTotalSlides = (int)((dynamic)val3).Slides.Count;
                    }
                    catch
                    {
                    }
                }

                return cachedTotalSlides.HasValue ? $"{num}/{cachedTotalSlides}" : $"{num}";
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
                ReleaseComObject(val2);
                ReleaseComObject(val3);
                ReleaseComObject(val);
            }
        }

        private string TryGetSlideInfoByAccessible(nint hwnd)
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

        private string TryGetPptSlideInfoFromRot(nint fullscreenHwnd)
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
                // Every object from the table is released, including after an early return with a
                // result.
                foreach (object item2 in runningComObjects)
                {
                    ReleaseComObject(item2);
                }
            }
        }

        private string TryGetWpsSlideInfoFromRot(nint fullscreenHwnd)
        {
            List<object> runningComObjects = GetRunningComObjects("wpp.application");
            // Both WPS ProgIDs are gathered into one list, so a single finally releases them all.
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
                foreach (object item2 in runningComObjects)
                {
                    ReleaseComObject(item2);
                }
            }
        }
    }
}
