/*
 * Exercises the embedded web server over HTTP through RunningApp. It covers login and its cookie,
 * the page and the /status JSON, the command endpoints, the permission switches, and the slide and
 * preview calls when no presentation program is running. Some tests call Form1's preview-session
 * helpers directly through reflection. One reaches into the static token table of WebControlServer
 * to expire a login.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;
using static _quateVel.Tests.RunningApp;

namespace _quateVel.Tests
{
    /// <summary>The phone page, the monitor page and the JSON/command API, through the running server.</summary>
    public class WebTests
    {
        /// <summary>
        /// Exact error text the tests expect from the slide and preview calls when the app finds no
        /// presentation program.
        /// </summary>
        private const string NoProgram = "未检测到正在运行的 PowerPoint 或 WPS 演示";

        /// <summary>What the COM interop hands out for a document: only FullName is read.</summary>
        public class Presentation
        {
            public string FullName { get; set; }
        }

        [Fact]
        public void LoginSetsACookieThatOpensTheOtherCalls()
        {
            using (RunningApp app = RunningApp.Start(With("WebPassword", "secret")))
            {
                // Without a login, data and command calls get 401, while the page, /monitor and
                // static files stay open. The page tells its script that a password is needed.
                Assert.Equal(HttpStatusCode.Unauthorized, app.Http("/status").StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, app.Http("/toggle", "").StatusCode);
                Assert.Contains("var needAuth = true;", app.Text("/"));
                Assert.Equal(HttpStatusCode.OK, app.Http("/monitor").StatusCode);
                Assert.Equal(HttpStatusCode.OK, app.Http("/bootstrap.min.css").StatusCode);
                // A wrong password gets 403. The right one gets 204 and sets the 801auth cookie,
                // which later calls through app.Cookies carry, so /status then answers.
                Assert.Equal(HttpStatusCode.Forbidden, app.Http("/login", "wrong").StatusCode);
                Assert.Equal(HttpStatusCode.NoContent, app.Http("/login", "secret").StatusCode);
                Assert.NotNull(app.Cookies.GetCookies(new Uri("http://127.0.0.1:" + app.Port + "/"))["801auth"]);
                Assert.Equal(HttpStatusCode.OK, app.Http("/status").StatusCode);
            }
        }

        [Fact]
        public void ThePageAndTheStatusShowTheWindow()
        {
            using (RunningApp app = RunningApp.Start())
            {
                string page = app.Text("/");
                // No {{ left in the page means every template placeholder was filled, and start
                // carries the 800-second total.
                Assert.DoesNotContain("{{", page);
                Assert.Contains("var needAuth = false;", page);
                Assert.Contains("var start = 800;", page);
                Assert.Contains(">启动</button>", page);
                string status = app.Text("/status");
                // A fresh app is paused at 800 of 800 seconds, 13 whole minutes, and reports no
                // foreground app and no presentation programs.
                Assert.Contains("\"state\":\"已暂停\",\"seconds\":800,\"totalSeconds\":800,\"minutes\":13,\"isRunning\":false", status);
                Assert.Contains("\"displayText\":\"13:20\"", status);
                Assert.Contains("\"foregroundInfo\":\"\"", status);
                Assert.Contains("\"presentationApps\":[]", status);
                Assert.Contains("\"permDocPreview\":1", status);
                Assert.Equal("", app.Ui(() => app.Form.GetForegroundAppInfo()));
            }
        }

        [Fact]
        public void CommandsChangeTheStatusAndTheWindow()
        {
            using (RunningApp app = RunningApp.Start())
            {
                // /settotaltime takes minutes: 2 gives 120 seconds, shown as 02:00, and stores
                // TotalTime 2 with TimeUnit 0.
                Assert.Equal(HttpStatusCode.NoContent, app.Http("/settotaltime", "2").StatusCode);
                Assert.Contains("\"seconds\":120,\"totalSeconds\":120", app.Text("/status"));
                Assert.Equal("02:00", app.Ui(() => app.Form.GetDisplayText()));
                Assert.Equal(2, RunningApp.Setting("TotalTime"));
                Assert.Equal(0, RunningApp.Setting("TimeUnit"));
                // Toggle starts the countdown. The status then echoes the opacity, the font size
                // and the sound switch just sent.
                app.Http("/toggle", "");
                app.Http("/setopacity", "200");
                app.Http("/setfontsize", "24");
                app.Http("/togglesound", "");
                string status = app.Text("/status");
                Assert.Contains("\"isRunning\":true", status);
                Assert.Contains("\"opacity\":200", status);
                Assert.Contains("\"fontSize\":24", status);
                Assert.Contains("\"sound\":true", status);
                // /setlefttop places the window 50 pixels in from the top-left of its screen's
                // working area. Location is read after Pump(200).
                app.Http("/setlefttop", "");
                app.Pump(200);
                Rectangle area = app.Ui(() => Screen.FromControl(app.Form).WorkingArea);
                Assert.Equal(new Point(area.Left + 50, area.Top + 50), app.Ui(() => app.Form.Location));
                // Pure-slide mode replaces the time text with P--.
                app.Http("/togglepureslide", "");
                Assert.Contains("\"displayText\":\"P--\"", app.Text("/status"));
            }
        }

        [Fact]
        public void APermissionAtZeroStopsItsCommand()
        {
            // With SetTime, RemotePresentation and RemoteDocPreview at 0, /settime still answers
            // 204 but leaves the time at 800. Slide control returns a JSON error, every preview
            // route gives 403, and the podium mode request has no effect.
            using (RunningApp app = RunningApp.Start(With("SetTime", 0, "RemotePresentation", 0, "RemoteDocPreview", 0)))
            {
                Assert.Equal(HttpStatusCode.NoContent, app.Http("/settime", "5").StatusCode);
                Assert.Equal(800, app.Ui(() => app.Form.GetRemainingSeconds()));
                Assert.Equal("{\"ok\":false,\"error\":\"放映控制已禁用\"}", app.Text("/nextslide", ""));
                Assert.Equal(HttpStatusCode.Forbidden, app.Http("/preview").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, app.Http("/slidecurrent").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, app.Http("/previewhd/0123456789abcdef/1.png").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, app.Http("/presenterslide/1.png").StatusCode);
                app.Http("/setpodiummode", "1");
                Assert.Equal(0, app.Ui(() => app.Form.GetPodiumMode()));
                Assert.Contains("\"setTime\":0", app.Text("/status"));
                // The other commands still work.
                app.Http("/toggle", "");
                Assert.True(app.Ui(() => app.Form.IsCountingDown()));
            }
        }

        [Fact]
        public void WithoutAPresentationProgramTheSlideCallsAndThePreviewReportIt()
        {
            using (RunningApp app = RunningApp.Start())
            {
                // Slide commands answer ok false with the error. /preview streams an error line
                // and then a done line, and /presenterslide answers 500 with the plain error text.
                Assert.Equal("{\"ok\":false,\"error\":\"" + NoProgram + "\"}", app.Text("/gotoslide", "3"));
                Assert.Equal("{\"error\":\"" + NoProgram + "\"}\n{\"done\":true}\n", app.Text("/preview"));
                var image = app.Http("/presenterslide/2.png");
                Assert.Equal(HttpStatusCode.InternalServerError, image.StatusCode);
                Assert.Equal(NoProgram, image.Content.ReadAsStringAsync().Result);
                Assert.Contains("\"ok\":false", app.Text("/slidecurrent"));
                // Closing the show and setting presenter mode still answer 204, and /slidecurrent
                // reports the new presenter mode.
                Assert.Equal(HttpStatusCode.NoContent, app.Http("/closeshow", "").StatusCode);
                Assert.Equal(HttpStatusCode.NoContent, app.Http("/setpresentermode", "1").StatusCode);
                Assert.Contains("\"presenterMode\":1", app.Text("/slidecurrent"));
                // In presenter mode the keys go only to a slide show in front, and there is none.
                Assert.Contains("请先把放映窗口切到前台", app.Text("/nextslide", ""));
            }
        }

        [Fact]
        public void APreviewFileIsServedFromItsSessionFolder()
        {
            // A PNG is written into a session folder under the app's preview folder, named with 16
            // hex characters.
            string dir = Path.Combine(Application.StartupPath, "preview", "0123456789abcdef");
            Directory.CreateDirectory(dir);
            byte[] png;
            using (var bitmap = new Bitmap(4, 3))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                png = stream.ToArray();
            }
            File.WriteAllBytes(Path.Combine(dir, "3.png"), png);
            using (RunningApp app = RunningApp.Start())
            {
                // The file is served as image/png with exactly the bytes written.
                var served = app.Http("/previewfile/0123456789abcdef/3.png");
                Assert.Equal(HttpStatusCode.OK, served.StatusCode);
                Assert.Equal("image/png", served.Content.Headers.ContentType.MediaType);
                Assert.Equal(png, served.Content.ReadAsByteArrayAsync().Result);
                // A non-hex character, a 15-character id, a page that does not exist and a non-PNG
                // name each give 404.
                Assert.Equal(HttpStatusCode.NotFound, app.Http("/previewfile/0123456789abcdeg/3.png").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, app.Http("/previewfile/0123456789abcde/3.png").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, app.Http("/previewfile/0123456789abcdef/4.png").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, app.Http("/previewfile/0123456789abcdef/meta.txt").StatusCode);
            }
        }

        [Fact]
        public void AnExpiredLoginIsRefusedAndForgotten()
        {
            using (RunningApp app = RunningApp.Start(With("WebPassword", "secret")))
            {
                app.Http("/login", "secret");
                string token = app.Cookies.GetCookies(new Uri("http://127.0.0.1:" + app.Port + "/"))["801auth"].Value;
                // The token is taken from the cookie, and its entry in the static tokens table is
                // given an expiry one second in the past. The next call is refused, and the entry
                // is removed.
                var tokens = (IDictionary)RunningApp.Get(typeof(WebControlServer), "tokens");
                object entry = tokens[token];
                entry.GetType().GetField("ExpiresUtc").SetValue(entry, DateTime.UtcNow.AddSeconds(-1));
                Assert.Equal(HttpStatusCode.Unauthorized, app.Http("/status").StatusCode);
                Assert.False(tokens.Contains(token));
                // A changed password also ends a login.
                app.Http("/login", "secret");
                // Save changes the stored password directly, and the login made just before no
                // longer opens /status.
                RunningApp.Save("WebPassword", "other");
                Assert.Equal(HttpStatusCode.Unauthorized, app.Http("/status").StatusCode);
            }
        }

        [Fact]
        public void APreviewSessionIdIs16HexCharactersOfTheDocumentState()
        {
            string file = Path.Combine(Path.GetTempPath(), "quatevel-deck.pptx");
            File.WriteAllText(file, "deck");
            var deck = new Presentation { FullName = file };
            using (RunningApp app = RunningApp.Start())
            {
                // The same deck and number give the same id. A different number, or a newer write
                // time on the file, gives another id.
                string id = (string)app.Run("BuildPreviewSessionId", deck, 10);
                Assert.Matches("^[0-9a-f]{16}$", id);
                Assert.True((bool)RunningApp.Call(typeof(Form1), "IsPreviewSessionId", id));
                Assert.Equal(id, app.Run("BuildPreviewSessionId", deck, 10));
                Assert.NotEqual(id, app.Run("BuildPreviewSessionId", deck, 11));
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(1));
                Assert.NotEqual(id, app.Run("BuildPreviewSessionId", deck, 10));
                // IsPreviewSessionId rejects a 15-character id, and also a 16-character one that
                // ends in the non-hex g.
                Assert.False((bool)RunningApp.Call(typeof(Form1), "IsPreviewSessionId", id.Substring(1)));
                Assert.False((bool)RunningApp.Call(typeof(Form1), "IsPreviewSessionId", id.Substring(1) + "g"));
            }
        }

        [Fact]
        public void ThePreviewCacheKeepsTheMostRecentlyUsedSessions()
        {
            string root = Path.Combine(Path.GetTempPath(), "quatevel-preview-" + Guid.NewGuid().ToString("N"));
            // Eight session folders, named i+1 as 16 hex digits, get write times from 10 to 3
            // hours ago, so sessions[7] is the newest. An extra folder named other is not a
            // session id.
            var sessions = Enumerable.Range(0, 8).Select(i => Path.Combine(root, (i + 1).ToString("x16"))).ToList();
            foreach (string dir in sessions)
            {
                Directory.CreateDirectory(dir);
                Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddHours(sessions.IndexOf(dir) - 10));
            }
            Directory.CreateDirectory(Path.Combine(root, "other"));
            // Touching sessions[0] keeps it even though it is the oldest. Of the rest only the
            // four newest stay, and the folder named other is left alone.
            RunningApp.Call(typeof(Form1), "TouchPreviewCache", root, sessions[0]);
            Assert.Equal(
                new[] { sessions[0], sessions[4], sessions[5], sessions[6], sessions[7] },
                sessions.Where(Directory.Exists).ToArray());
            Assert.True(Directory.Exists(Path.Combine(root, "other")));
            Directory.Delete(root, true);
        }
    }
}
