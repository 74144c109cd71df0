/*
 * Exports one slide of the presentation open in a running PowerPoint or WPS instance as a
 * high-resolution PNG in the app's preview folder. Before exporting, it checks that the caller's
 * preview session still matches the open document. The COM work runs on a dedicated STA thread
 * that the caller joins while holding previewExportLock, so exports that take this lock run one at
 * a time. Results come back through captured locals, and every COM object obtained is released in
 * finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using QRCoder;

namespace _quateVel
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns the full path of the exported PNG, or null with error set. page is 1-based
        /// because COM Slides collections are indexed from 1.
        /// </summary>
        public string ExportHighResSlide(string session, int page, out string error)
        {
            error = null;
            if (!IsPreviewSessionId(session) || page < 1) { error = "参数错误"; return null; }

            lock (previewExportLock)
            {
                string file = null;
                string err = null;
                // GetActiveObject and dynamic COM calls run on their own STA thread; the lambda
                // reports back only through the captured file and err locals.
                var thread = new Thread(() =>
                {
                    dynamic app = null, presentation = null, slides = null, slide = null;
                    try
                    {
                        // The three ProgIDs are tried in order and the first running instance
                        // found is used.
                        try { app = Marshal.GetActiveObject("PowerPoint.Application"); } catch { }
                        if (app == null) { try { app = Marshal.GetActiveObject("KWPP.Application"); } catch { } }
                        if (app == null) { try { app = Marshal.GetActiveObject("WPP.Application"); } catch { } }
                        if (app == null) { err = "未检测到正在运行的 PowerPoint 或 WPS 演示"; return; }

                        dynamic sw = null, window = null;
                        try
                        {
                            try
                            {
                                sw = app.SlideShowWindows;
                                // A running slide show takes priority over the edited document;
                                // SlideShowWindows is also 1-based, so sw[1] is the first window.
                                if (sw != null && (int)sw.Count > 0)
                                {
                                    window = sw[1];
                                    presentation = window.Presentation;
                                }
                            }
                            catch { }
                        }
                        finally
                        {
                            // Only the window and its collection are released here; presentation
                            // stays alive for the export below.
                            ReleaseComObject(window);
                            ReleaseComObject(sw);
                        }

                        if (presentation == null)
                        {
                            try { presentation = app.ActivePresentation; } catch { }
                        }
                        if (presentation == null) { err = "未找到正在编辑或放映的演示文稿"; return; }

                        slides = presentation.Slides;
                        int total = (int)slides.Count;
                        if (page > total) { err = "页码超出范围"; return; }

                        // If the document's derived session id no longer matches, the preview the
                        // caller holds is stale, so the export is refused.
                        string currentSession = this.BuildPreviewSessionId(presentation, total);
                        if (!string.Equals(currentSession, session, StringComparison.OrdinalIgnoreCase))
                        {
                            err = "文档已变化，请重新打开预览";
                            return;
                        }

                        string previewDir = Path.Combine(Application.StartupPath, "preview", session);
                        Directory.CreateDirectory(previewDir);
                        // For page 3 this gives preview/<session>/3_hd.png under the startup path.
                        string outFile = Path.Combine(previewDir, page + "_hd.png");
                        string tmpFile = outFile + ".tmp";
                        int exportWidth = 0, exportHeight = 0;
                        // The size is computed from a target width of 1920, presumably so the
                        // image keeps the slide's aspect ratio.
                        GetSlideExportSize(presentation, 1920, out exportWidth, out exportHeight);

                        try
                        {
                            // The slide is exported to a .tmp file and then moved, so a partly
                            // written image never appears under the final name.
                            slide = slides[page];
                            ((dynamic)slide).Export(tmpFile, "PNG", exportWidth, exportHeight);

                            if (!File.Exists(tmpFile)) { err = "导出失败"; return; }
                            // The existing file is deleted first because File.Move throws if the
                            // destination already exists.
                            try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
                            File.Move(tmpFile, outFile);

                            file = outFile;
                        }
                        catch (Exception ex)
                        {
                            err = "导出失败：" + ex.Message;
                        }
                        finally
                        {
                            // After a successful move the temporary file is gone; this only cleans
                            // up after a failed export.
                            try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        err = "导出失败：" + ex.Message;
                    }
                    finally
                    {
                        // Objects are released from the most derived to the application.
                        ReleaseComObject(slide);
                        ReleaseComObject(slides);
                        ReleaseComObject(presentation);
                        ReleaseComObject(app);
                    }
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Join blocks the caller until the export finishes, so the lock covers the whole
                // COM session.
                thread.Join();

                // If the thread ends with neither a file nor an error, a generic failure message
                // is reported.
                error = err ?? (file == null ? "导出失败" : null);
                return file;
            }
        }
    }
}
