using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace _quateVel
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        // Serializes slide export through the presentation COM object.
        private static readonly object previewExportLock = new object();

        /// <summary>
        /// Exports the current presentation slides as PNG pages through the COM
        /// interop of a locally running PowerPoint or WPS 演示 instance. The
        /// slide being presented is exported first, followed by the remaining slides.
        /// A page is passed to <paramref name="onPage"/> only once its PNG exists.
        /// </summary>
        private void ExportPresentationSlides(Action<PreviewProgress> onStart, Action<int, string> onPage, Action<string> onError)
        {
            dynamic app = null;
            dynamic pres = null;
            dynamic slides = null;
            dynamic sw = null;
            dynamic showWin = null;
            dynamic vw = null;
            dynamic sl = null;
            try
            {
                // The first program in this list with a running instance wins. GetActiveObject
                // throws when an identifier is not registered or nothing is running, so each
                // failure falls through to the next.
                foreach (string progId in new string[] { "PowerPoint.Application", "KWPP.Application", "WPP.Application" })
                {
                    try
                    {
                        app = Marshal.GetActiveObject(progId);
                        if (app != null) break;
                    }
                    catch { }
                }
                if (app == null) { if (onError != null) onError("未检测到正在运行的 PowerPoint 或 WPS 演示"); return; }

                int shownSlide = 0;
                try
                {
                    sw = app.SlideShowWindows;
                    if (sw != null && (int)sw.Count > 0)
                    {
                        // COM collections are 1-based, so this is the first slide show window.
                        showWin = sw[1];
                        pres = showWin.Presentation;
                        vw = showWin.View;
                        sl = vw.Slide;
                        shownSlide = (int)sl.SlideIndex;
                    }
                }
                catch { }
                // This also covers a show whose state could not be read. In that case shownSlide
                // stays 0 and export starts at page 1.
                if (pres == null)
                {
                    try { pres = app.ActivePresentation; }
                    catch { }
                }
                if (pres == null) { if (onError != null) onError("未找到正在编辑或放映的演示文稿"); return; }
                slides = pres.Slides;
                int total = (int)slides.Count;
                // An empty presentation stops here, before any preview directory is created.
                if (total < 1) { if (onError != null) onError("演示文稿没有页面"); return; }

                // Page to export first: the slide being presented, otherwise the first one.
                bool hasShow = shownSlide > 0;
                // Clamp into 1..total. For example, 0 becomes 1, and 12 with total 10 becomes 10.
                int cur = shownSlide;
                if (cur < 1) cur = 1;
                if (cur > total) cur = total;

                string root = Path.Combine(Application.StartupPath, "preview");
                Directory.CreateDirectory(root);
                string session = BuildPreviewSessionId(pres, total);
                string sessionDir = Path.Combine(root, session);
                Directory.CreateDirectory(sessionDir);
                // A session id seen before maps to the same directory, so pages exported by an
                // earlier call are reused below.
                TouchPreviewCache(root, sessionDir);

                int expW, expH;
                GetSlideExportSize(pres, 640, out expW, out expH);

                // meta.txt records the presentation path and its page count.
                try
                {
                    string title = "";
                    try
                    {
                        title = (pres.FullName as string) ?? "";
                    }
                    catch { }
                    File.WriteAllText(Path.Combine(sessionDir, "meta.txt"), title + "\n" + total);
                }
                catch { }

                if (onStart != null)
                {
                    onStart(new PreviewProgress { Total = total, Current = cur, Session = session });
                }

                // Export order: current first, following slides next, earlier last.
                System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int>();
                // With total 5 and cur 3, the order is 3, 4, 5, 1, 2.
                for (int p = cur; p <= total; p++) order.Add(p);
                for (int p = 1; p < cur; p++) order.Add(p);

                int countOk = 0;
                foreach (int p in order)
                {
                    string outPath = Path.Combine(sessionDir, p.ToString() + ".png");
                    // An existing PNG is not re-exported but is still reported through onPage.
                    if (!File.Exists(outPath))
                    {
                        dynamic exportSlide = null;
                        string tempPath = outPath + ".tmp";
                        bool lockTaken = false;
                        try
                        {
                            // The lock is static, so exports from every Form1 instance run one at
                            // a time. The pause below happens outside it.
                            Monitor.Enter(previewExportLock);
                            lockTaken = true;
                            exportSlide = slides[p];
                            // Export to a temp file and rename only on success, so a failed or
                            // half-written render never leaves an outPath that exists as an
                            // empty (0-byte) or partial image.
                            exportSlide.Export(tempPath, "PNG", expW, expH);
                            if (File.Exists(tempPath)) File.Move(tempPath, outPath);
                        }
                        catch
                        {
                            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                        }
                        finally
                        {
                            ReleaseComObject(exportSlide);
                            // Exit only if Enter returned, so a failed Enter never releases a lock
                            // it does not hold.
                            if (lockTaken) Monitor.Exit(previewExportLock);
                        }
                        // Pause briefly between exports while a slide show is running.
                        if (hasShow) System.Threading.Thread.Sleep(60);
                    }
                    if (File.Exists(outPath))
                    {
                        countOk++;
                        if (onPage != null) onPage(p, "/previewfile/" + session + "/" + p.ToString() + ".png");
                    }
                }
                // Only a run where no page at all exists counts as an error. Single failed pages
                // are silently skipped.
                if (countOk == 0 && onError != null)
                {
                    onError("当前放映软件不支持导出页面预览");
                }
            }
            finally
            {
                // Release in the reverse order of acquisition. Any object never obtained is still
                // null here.
                ReleaseComObject(sl);
                ReleaseComObject(vw);
                ReleaseComObject(showWin);
                ReleaseComObject(sw);
                ReleaseComObject(slides);
                ReleaseComObject(pres);
                ReleaseComObject(app);
            }
        }
    }
}
