/*
 * Exports one slide of the presentation now being shown in a running PowerPoint or WPS
 * presentation app as a PNG, and caches the image on disk. ExportPresenterSlide lets one caller in
 * at a time through previewExportLock and does the COM work on a separate STA thread that it waits
 * on. That thread finds the slideshow's presentation and writes preview/<session>/<page>.png under
 * the startup folder. BuildPreviewSessionId names the session folder, so a re-saved or re-paged
 * document gets a fresh one, and TouchPreviewCache keeps only the most recently used folders.
 * GetSlideExportSize scales the slide's aspect ratio to a 640-pixel long side.
 */
using System;
using System.Drawing.Drawing2D;
using Forms  = System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.IO;
using System.Linq;
using System.Text;

using System.Net.Sockets;
using System.Threading;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace _quateVel
{
    public partial class Form1 : Forms.Form
    {
        /// <summary>导出当前实际演示的某一页为 PNG。</summary>
        public string ExportPresenterSlide(int page, out string error)
        {
            error = null;
            // Pages are 1-based, like the COM Slides collection; the upper bound is checked later,
            // once the slide count is known.
            if (page < 1)
            {
                error = "参数错误";
                return null;
            }
            // Waits at most 1.5 seconds for another export and otherwise returns a busy message;
            // the return sits before the try, so Monitor.Exit only runs after the lock was taken.
            if (!System.Threading.Monitor.TryEnter(previewExportLock, 1500))
            {
                error = "预览正在生成，请稍后再试";
                return null;
            }
            try
            {
                string result = null;
                string err = null;
                // The thread is started and joined at once, so the call stays synchronous; the
                // lambda reports back only through the captured result and err.
                var t = new System.Threading.Thread(() =>
                {
                    object app = null, activePresentation = null, slideShowWindows = null, slideShowWindow = null, slides = null, slide = null;
                    try
                    {
                        // Three ProgIDs are tried in order and the first running instance wins;
                        // GetActiveObject throws when nothing is registered, and that is
                        // swallowed.
                        try { app = System.Runtime.InteropServices.Marshal.GetActiveObject("PowerPoint.Application"); } catch { }
                        if (app == null)
                        {
                            try { app = System.Runtime.InteropServices.Marshal.GetActiveObject("KWPP.Application"); } catch { }
                            if (app == null)
                            {
                                try { app = System.Runtime.InteropServices.Marshal.GetActiveObject("WPP.Application"); } catch { }
                            }
                        }
                        if (app == null)
                        {
                            err = "未检测到正在运行的 PowerPoint 或 WPS 演示";
                            return;
                        }
                        dynamic pptApp = app;
                        try
                        {
                            // The first slideshow window's presentation is preferred, so the
                            // export matches what is on screen rather than the document focused in
                            // the editor.
                            slideShowWindows = pptApp.SlideShowWindows;
                            if (slideShowWindows != null)
                            {
                                int swCount = (int)((dynamic)slideShowWindows).Count;
                                if (swCount > 0)
                                {
                                    slideShowWindow = ((dynamic)slideShowWindows)[1];
                                    activePresentation = ((dynamic)slideShowWindow).Presentation;
                                }
                            }
                        }
                        catch { }
                        finally { ReleaseComObject(slideShowWindow); ReleaseComObject(slideShowWindows); }
                        // With no slideshow running, falls back to the presentation active in the
                        // editor.
                        if (activePresentation == null)
                        {
                            try { activePresentation = pptApp.ActivePresentation; } catch { }
                        }
                        if (activePresentation == null)
                        {
                            err = "未找到正在放映的演示文稿";
                            return;
                        }
                        slides = ((dynamic)activePresentation).Slides;
                        int count = (int)((dynamic)slides).Count;
                        if (page > count)
                        {
                            err = "页码超出范围";
                            return;
                        }
                        // Any change to the file's name, page count or last write time gives a
                        // different folder, so stale images from an older version are not reused.
                        string session = BuildPreviewSessionId(activePresentation, count);
                        string baseDir = System.IO.Path.Combine(Forms.Application.StartupPath, "preview");
                        string dir = System.IO.Path.Combine(baseDir, session);
                        System.IO.Directory.CreateDirectory(dir);
                        // Touching the folder before exporting marks it newest, so the pruning
                        // pass cannot delete the folder about to be written.
                        TouchPreviewCache(baseDir, dir);
                        string finalPath = System.IO.Path.Combine(dir, page + ".png");
                        // An existing PNG counts as a cache hit and is returned without calling
                        // Export again.
                        if (!System.IO.File.Exists(finalPath))
                        {
                            // Export writes to a temp name that is then moved, so a half-written
                            // file never sits under the final name, where the check above would
                            // take it as cached.
                            string tempPath = finalPath + ".tmp";
                            int width, height;
                            GetSlideExportSize(activePresentation, 640, out width, out height);

                            try
                            {
                                slide = ((dynamic)slides)[page];
                                ((dynamic)slide).Export(tempPath, "PNG", width, height);
                                // Errors from Export are swallowed; success is judged only by
                                // whether the final file exists afterwards.
                                if (System.IO.File.Exists(tempPath))
                                    System.IO.File.Move(tempPath, finalPath);
                            }
                            catch { }
                            finally
                            {
                                ReleaseComObject(slide);
                                // Removes any temp file left behind when the move did not happen.
                                try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }
                            }
                        }
                        if (System.IO.File.Exists(finalPath))
                            result = finalPath;
                        else
                            err = "导出失败";
                    }
                    catch (Exception ex)
                    {
                        err = "导出失败：" + ex.Message;
                    }
                    finally
                    {
                        // COM objects are released in reverse order of acquisition, with the
                        // application last.
                        ReleaseComObject(slides);
                        ReleaseComObject(activePresentation);
                        ReleaseComObject(app);
                    }
                });
                t.IsBackground = true;
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                t.Join();
                // Covers the case where the thread ended with neither a path nor a message.
                error = err ?? (result == null ? "导出失败" : null);
                return result;
            }
            finally
            {
                System.Threading.Monitor.Exit(previewExportLock);
            }
        }

        /// <summary>
        /// Accepts exactly 16 hex digits of either case, so pruning only touches folders named by
        /// BuildPreviewSessionId and leaves other subfolders of preview alone.
        /// </summary>
        private static bool IsPreviewSessionId(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length != 16) return false;
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }

        /// <summary>
        /// 16 lower-case hex characters from a hash of the document's full name, its page count and
        /// the file's last write time, so a changed document gets a new preview folder.
        /// </summary>
        private string BuildPreviewSessionId(object presentation, int total)
        {
            string fullName = "";
            // Failures reading the name or the write time are swallowed, so the id then depends
            // only on the parts that could be read.
            try { fullName = (string)((dynamic)presentation).FullName ?? ""; } catch { }
            long written = 0;
            try { if (File.Exists(fullName)) written = File.GetLastWriteTimeUtc(fullName).Ticks; } catch { }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fullName + "|" + total + "|" + written));
                // The first 8 hash bytes give 16 hex characters, which matches the length
                // IsPreviewSessionId checks for.
                return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        // 预览目录最多保留的会话数
        private const int PreviewCacheSessions = 5;

        /// <summary>标记 sessionDir 刚被使用，并删除 root 下最久未用、超出保留数的会话目录。</summary>
        private static void TouchPreviewCache(string root, string sessionDir)
        {
            try
            {
                // Bumping the write time makes the sort below follow last use rather than
                // creation.
                Directory.SetLastWriteTimeUtc(sessionDir, DateTime.UtcNow);
                // Sorted newest first, the five most recent are skipped; with seven session
                // folders, the two least recently used are deleted.
                var stale = new DirectoryInfo(root).GetDirectories()
                    .Where(d => IsPreviewSessionId(d.Name))
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .Skip(PreviewCacheSessions);
                foreach (DirectoryInfo dir in stale)
                {
                    // A folder that cannot be deleted, for instance because a file is open, is
                    // skipped, and the whole method is best effort.
                    try { dir.Delete(true); } catch { }
                }
            }
            catch { }
        }

        private static double GetSlideRatio(object presentation)
        {
            // Default used when PageSetup cannot be read or reports non-positive sizes.
            double ratio = 16.0 / 9.0;
            try
            {
                double width = Convert.ToDouble(((dynamic)presentation).PageSetup.SlideWidth);
                double height = Convert.ToDouble(((dynamic)presentation).PageSetup.SlideHeight);
                if (width > 0 && height > 0) ratio = width / height;
            }
            catch { }
            // Ratios outside 0.2–5 are treated as bad reads and replaced by 16:9.
            if (ratio < 0.2 || ratio > 5.0) ratio = 16.0 / 9.0;
            return ratio;
        }

        private static void GetSlideExportSize(object presentation, int longSide, out int width, out int height)
        {
            double ratio = GetSlideRatio(presentation);
            // Landscape fixes the width: a 4:3 ratio (1.333) gives 640×480, a portrait 0.75 gives
            // 480×640, and Math.Max keeps each side at least one pixel.
            if (ratio >= 1.0)
            {
                width = longSide;
                height = Math.Max(1, (int)Math.Round(longSide / ratio));
            }
            else
            {
                height = longSide;
                width = Math.Max(1, (int)Math.Round(longSide * ratio));
            }
        }
    }
}
