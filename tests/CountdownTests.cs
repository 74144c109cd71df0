/*
 * Drives the running program through RunningApp and checks its countdown, alarm latches, window
 * placement, menus, tray, tooltip and slide-show polling. Each test starts a fresh program from
 * settings written to the registry. It acts on the UI thread through Ui, Run and Click, and reads
 * private state back through F. Timers either run in real time with Pump or are stepped by calling
 * Timer1_Tick directly. Sound is seen as lines that CaptureError collects from standard error, and
 * flashes as changes of BackColor to white.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static _quateVel.Tests.RunningApp;

namespace _quateVel.Tests
{
    /// <summary>The countdown, its menus, dragging, the tray, the tooltip and the full-screen poll.</summary>
    public class CountdownTests
    {
        /// <summary>
        /// Reads go through Ui so they run on the program's UI thread, where the form lives.
        /// </summary>
        private static int Remaining(RunningApp app) => app.Ui(() => app.Form.GetRemainingSeconds());

        private static bool Counting(RunningApp app) => app.Ui(() => app.Form.IsCountingDown());

        private static string Display(RunningApp app) => app.Ui(() => app.Form.GetDisplayText());

        /// <summary>
        /// Calls the timer handler once by reflection, a single countdown step without waiting in
        /// real time; the tests show each step takes one second off.
        /// </summary>
        private static void Tick(RunningApp app) => app.Run("Timer1_Tick", null, EventArgs.Empty);

        /// <summary>
        /// MediaPlayer.Play writes a MediaPlayer line naming the opened file to standard error, so
        /// the count of lines naming the alarm file is the number of times the alarm sounded.
        /// </summary>
        private static int SoundLines(string error) => Regex.Matches(error, @"MediaPlayer: .*微波炉\.mp3").Count;

        /// <summary>Counts the white pulses of the flash.</summary>
        private static Func<int> CountFlashes(RunningApp app)
        {
            // The counter lives in the closure: the handler bumps it on the UI thread and the
            // returned function reads it, so only changes that land on white count.
            int whites = 0;
            app.Ui(() => app.Form.BackColorChanged += (s, e) => { if (app.Form.BackColor == Color.White) whites++; });
            return () => whites;
        }

        /// <summary>
        /// Double-click toggles counting. From the default total of 800 seconds (13:20, as the
        /// tooltip test shows), 1.5 s takes off a tick or two, and the range 790 to 799 leaves
        /// slack for a slow timer. Pausing must also switch timer1 off.
        /// </summary>
        [Fact]
        public void DoubleClickStartsAndPausesTheCount()
        {
            using (RunningApp app = RunningApp.Start())
            {
                app.DoubleClick();
                Assert.True(Counting(app));
                app.Pump(1500);
                Assert.InRange(Remaining(app), 790, 799);
                app.DoubleClick();
                Assert.False(Counting(app));
                Assert.False(app.F<Timer>("timer1").Enabled);
            }
        }

        /// <summary>
        /// Starting from one second, 2.6 s allow two ticks. Without AllowNegative the count stops
        /// at 0 and reads 00:00; with it the count passes zero, keeps running and shows a minus
        /// sign.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void TheCountStopsAtZeroUnlessNegativeIsAllowed(int allowNegative)
        {
            using (RunningApp app = RunningApp.Start(With("AllowNegative", allowNegative)))
            {
                app.Ui(() => app.Form.SetRemainingSeconds(1));
                app.DoubleClick();
                app.Pump(2600);
                if (allowNegative == 0)
                {
                    Assert.Equal(0, Remaining(app));
                    Assert.False(Counting(app));
                    Assert.Equal("00:00", Display(app));
                }
                else
                {
                    Assert.True(Remaining(app) < 0);
                    Assert.True(Counting(app));
                    Assert.StartsWith("-00:0", Display(app));
                }
            }
        }

        /// <summary>
        /// The 3.6 s pump leaves room for the tick that reaches zero and for all three white
        /// pulses, and the sound line must appear exactly once.
        /// </summary>
        [Fact]
        public void AtZeroTheSoundPlaysOnceAndTheWindowFlashesThreeTimes()
        {
            using (RunningApp app = RunningApp.Start(With("Sound", 1)))
            {
                Func<int> flashes = CountFlashes(app);
                string error = RunningApp.CaptureError(() =>
                {
                    app.Ui(() => app.Form.SetRemainingSeconds(1));
                    app.DoubleClick();
                    app.Pump(3600);
                });
                Assert.Equal(1, SoundLines(error));
                Assert.Equal(3, flashes());
            }
        }

        /// <summary>
        /// Only Flash is set to 0 and Sound is left unset, so by default one direct tick from 1 to
        /// zero must give no sound line and no flash.
        /// </summary>
        [Fact]
        public void WithSoundOffTheZeroAlarmIsSilent()
        {
            using (RunningApp app = RunningApp.Start(With("Flash", 0)))
            {
                Func<int> flashes = CountFlashes(app);
                app.Ui(() => app.Form.SetRemainingSeconds(1));
                string error = RunningApp.CaptureError(() => Tick(app));
                Assert.Equal(0, SoundLines(error));
                Assert.Equal(0, flashes());
            }
        }

        /// <summary>
        /// With PreAlertSeconds 2 and a start at 4, the first tick reaches 3 and stays quiet. The
        /// second reaches 2 and sounds once, with 800 ms pumped for the flash. The third reaches 1
        /// inside the window without sounding again.
        /// </summary>
        [Fact]
        public void ThePreAlertSoundsAndFlashesOnceAtItsSecond()
        {
            using (RunningApp app = RunningApp.Start(With("PreAlert", 1, "PreAlertSeconds", 2)))
            {
                Func<int> flashes = CountFlashes(app);
                app.Ui(() => app.Form.SetRemainingSeconds(4));
                string first = RunningApp.CaptureError(() => Tick(app));
                Assert.Equal(0, SoundLines(first));
                string second = RunningApp.CaptureError(() => { Tick(app); app.Pump(800); });
                Assert.Equal(1, SoundLines(second));
                Assert.Equal(1, flashes());
                // The latch keeps the next tick inside the window from sounding again.
                Assert.Equal(0, SoundLines(RunningApp.CaptureError(() => Tick(app))));
                Assert.Equal(1, Remaining(app));
            }
        }

        /// <summary>
        /// TotalTime 1 with TimeUnit 1 is one second. Three ticks go 0, -1, -2 and sound only once.
        /// The reset item clears both latches and restores 1, so the next tick to 0 sounds again.
        /// </summary>
        [Fact]
        public void TheAlarmFiresOnceBelowZeroAndAResetArmsItAgain()
        {
            using (RunningApp app = RunningApp.Start(With("Sound", 1, "Flash", 0, "AllowNegative", 1, "TotalTime", 1, "TimeUnit", 1)))
            {
                string error = RunningApp.CaptureError(() => { Tick(app); Tick(app); Tick(app); });
                Assert.Equal(1, SoundLines(error));
                Assert.Equal(-2, Remaining(app));
                app.Click("resetMenuItem");
                Assert.False(app.F<bool>("alarmTriggered"));
                Assert.False(app.F<bool>("preAlertTriggered"));
                Assert.Equal(1, SoundLines(RunningApp.CaptureError(() => Tick(app))));
            }
        }

        /// <summary>
        /// Ticking from 1 to 0 sets alarmTriggered. The first ToggleCountdown starts counting and
        /// clears that latch; the second pauses and sets manualOverride.
        /// </summary>
        [Fact]
        public void ResumingClearsTheLatchesButPausingDoesNot()
        {
            using (RunningApp app = RunningApp.Start(With("Flash", 0)))
            {
                app.Ui(() => app.Form.SetRemainingSeconds(1));
                Tick(app);
                Assert.True(app.F<bool>("alarmTriggered"));
                app.Ui(() => app.Form.ToggleCountdown());
                Assert.False(app.F<bool>("alarmTriggered"));
                app.Ui(() => app.Form.ToggleCountdown());
                Assert.True(app.F<bool>("manualOverride"));
            }
        }

        /// <summary>
        /// TimeUnit 0 reads TotalTime as minutes, so 2 becomes 120 seconds, shown as 02:00. Reset
        /// goes back to that stored total, not to the value set while counting, and stops the
        /// count.
        /// </summary>
        [Fact]
        public void ResetFromTheMenuRestoresTheStoredTotalAndStops()
        {
            using (RunningApp app = RunningApp.Start(With("TotalTime", 2, "TimeUnit", 0)))
            {
                Assert.Equal("02:00", Display(app));
                app.DoubleClick();
                app.Ui(() => app.Form.SetRemainingSeconds(5));
                app.Click("resetMenuItem");
                Assert.Equal(120, Remaining(app));
                Assert.False(Counting(app));
                Assert.Equal("02:00", Display(app));
            }
        }

        /// <summary>
        /// Minutes are not folded into hours, so 6000 seconds reads 100:00. A negative value gets a
        /// leading minus, so -75 gives -01:15.
        /// </summary>
        [Fact]
        public void TimeIsShownAsMinutesAndSecondsWithItsSign()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Assert.Equal("-01:15", app.Run("FormatTime", -75));
                Assert.Equal("100:00", app.Run("FormatTime", 6000));
                Assert.Equal("00:59", app.Run("FormatTime", 59));
            }
        }

        /// <summary>
        /// 35791394 minutes are 2147483640 seconds, just under int.MaxValue (2147483647). One
        /// minute more would be 2147483700, so the total is held at int.MaxValue both at start and
        /// after a reset.
        /// </summary>
        [Theory]
        [InlineData(35791394, 35791394 * 60)]
        [InlineData(35791395, int.MaxValue)]
        public void MinutesBeyondTheIntRangeArePinned(int minutes, int seconds)
        {
            using (RunningApp app = RunningApp.Start(With("TotalTime", minutes, "TimeUnit", 0)))
            {
                Assert.Equal(seconds, Remaining(app));
                app.Click("resetMenuItem");
                Assert.Equal(seconds, Remaining(app));
            }
        }

        /// <summary>
        /// Top-centre is the working area's left edge plus half of what the window leaves free, and
        /// 50 px below the top; a 1024 px area from 0 and a 200 px window give x 412. Top-right
        /// keeps 50 px from the right edge. The 200 ms pumps let each move settle before Location
        /// and the saved Left and Top are read.
        /// </summary>
        [Fact]
        public void TopCenterAndTopRightMoveTheWindowAndKeepThePlace()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Rectangle area = app.Ui(() => Screen.FromControl(app.Form).WorkingArea);
                int width = app.Ui(() => app.Form.Width);
                app.Click("topCenterMenuItem");
                app.Pump(200);
                Assert.Equal(new Point((area.Width - width) / 2 + area.Left, area.Top + 50), app.Ui(() => app.Form.Location));
                Assert.Equal((area.Width - width) / 2 + area.Left, RunningApp.Setting("Left"));
                app.Click("topRightMenuItem");
                app.Pump(200);
                Assert.Equal(new Point(area.Right - width - 50, area.Top + 50), app.Ui(() => app.Form.Location));
                Assert.Equal(area.Right - width - 50, RunningApp.Setting("Left"));
                Assert.Equal(area.Top + 50, RunningApp.Setting("Top"));
            }
        }

        /// <summary>
        /// The third entry of each quick menu sets opacity 150 and font size 32 and saves both to
        /// the registry. The ticks are read after the menu has been shown, and only the third of
        /// the four entries may be checked.
        /// </summary>
        [Fact]
        public void QuickMenusSetOpacityAndFontSizeAndTickTheCurrentOne()
        {
            using (RunningApp app = RunningApp.Start())
            {
                var opacity = app.F<ToolStripMenuItem>("opacityMenuItem");
                var fontSize = app.F<ToolStripMenuItem>("fontSizeMenuItem");
                var menu = app.F<ContextMenuStrip>("contextMenuStrip1");
                Assert.Same(opacity, app.Ui(() => menu.Items[2]));
                Assert.Same(fontSize, app.Ui(() => menu.Items[3]));
                app.Ui(() => opacity.DropDownItems[2].PerformClick());
                app.Ui(() => fontSize.DropDownItems[2].PerformClick());
                Assert.Equal(150, app.Ui(() => app.Form.GetOpacityValue()));
                Assert.Equal(150, RunningApp.Setting("Opacity"));
                Assert.Equal(32, app.Ui(() => app.Form.GetFontSize()));
                Assert.Equal(32, RunningApp.Setting("FontSizeSlider"));
                app.Ui(() => menu.Show(app.Form, new Point(5, 5)));
                bool[] opacityTicks = app.Ui(() => opacity.DropDownItems.Cast<ToolStripMenuItem>().Select(i => i.Checked).ToArray());
                bool[] fontTicks = app.Ui(() => fontSize.DropDownItems.Cast<ToolStripMenuItem>().Select(i => i.Checked).ToArray());
                app.Ui(() => menu.Close());
                Assert.Equal(new[] { false, false, true, false }, opacityTicks);
                Assert.Equal(new[] { false, false, true, false }, fontTicks);
            }
        }

        /// <summary>
        /// screenMenuItem must sit third from the end of the context menu and be visible with two
        /// screens. After the window is moved to 300,300, a click must put it 50 px inside the
        /// top-left corner of a screen's working area; any screen matches.
        /// </summary>
        [Fact]
        public void TheScreenItemShowsWithTwoScreensAndMovesTheWindowToTheNext()
        {
            using (RunningApp app = RunningApp.Start())
            {
                // The test display has two screens (Xvfb with Xinerama).
                Screen[] screens = app.Ui(() => Screen.AllScreens);
                Assert.Equal(2, screens.Length);
                var menu = app.F<ContextMenuStrip>("contextMenuStrip1");
                var item = app.F<ToolStripMenuItem>("screenMenuItem");
                Assert.Equal(menu.Items.Count - 3, app.Ui(() => menu.Items.IndexOf(item)));
                app.Ui(() => menu.Show(app.Form, new Point(5, 5)));
                Assert.True(app.Ui(() => item.Visible));
                app.Ui(() => menu.Close());
                app.Ui(() => app.Form.Location = new Point(300, 300));
                app.Ui(() => item.PerformClick());
                app.Pump(200);
                Point moved = app.Ui(() => app.Form.Location);
                Assert.Contains(screens, s => moved == new Point(s.WorkingArea.Left + 50, s.WorkingArea.Top + 50));
            }
        }

        /// <summary>
        /// Closing from the menu must end Program.Main and leave the web server stopped.
        /// </summary>
        [Fact]
        public void CloseFromTheMenuEndsTheProgram()
        {
            using (RunningApp app = RunningApp.Start())
            {
                app.Click("closeMenuItem");
                Assert.True(app.Exited());
                Assert.False(app.Form.IsWebServerRunning());
            }
        }

        /// <summary>
        /// Pressing at 10,10 and moving the cursor to 400,300 puts the window at 390,290, the
        /// cursor minus the grab offset. A second start with keepSettings reads the saved Left and
        /// Top and must open at the same place.
        /// </summary>
        [Fact]
        public void DraggingMovesTheWindowAndTheNextStartRestoresIt()
        {
            using (RunningApp app = RunningApp.Start())
            {
                app.Ui(() =>
                {
                    RunningApp.Call(app.Form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                    Cursor.Position = new Point(400, 300);
                    RunningApp.Call(app.Form, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 10, 10, 0));
                    RunningApp.Call(app.Form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                });
                app.Pump(200);
                Assert.Equal(new Point(390, 290), app.Ui(() => app.Form.Location));
                Assert.Equal(390, RunningApp.Setting("Left"));
                Assert.Equal(290, RunningApp.Setting("Top"));
            }
            using (RunningApp app = RunningApp.Start(keepSettings: true))
                Assert.Equal(new Point(390, 290), app.Ui(() => app.Form.Location));
        }

        /// <summary>
        /// A saved place of -5000,-5000 lies on no screen, so the window goes 50 px inside the
        /// primary working area.
        /// </summary>
        [Fact]
        public void APlaceOffEveryScreenIsBroughtBack()
        {
            using (RunningApp app = RunningApp.Start(With("Left", -5000, "Top", -5000)))
            {
                Rectangle area = app.Ui(() => Screen.PrimaryScreen.WorkingArea);
                Assert.Equal(new Point(area.Left + 50, area.Top + 50), app.Ui(() => app.Form.Location));
            }
        }

        /// <summary>
        /// At right - 40, exactly 40 px of the window lie within the working areas' largest right
        /// edge and that still counts; at right - 39 only 39 px remain and it does not.
        /// </summary>
        [Fact]
        public void AWindowCountsAsOnScreenOnlyWith40By30PixelsOnOne()
        {
            using (RunningApp app = RunningApp.Start())
            {
                int right = app.Ui(() => Screen.AllScreens.Max(s => s.WorkingArea.Right));
                Func<int, bool> onScreenAt = left => app.Ui(() =>
                {
                    app.Form.Location = new Point(left, 100);
                    return (bool)RunningApp.Call(app.Form, "IsWindowOnScreen");
                });
                Assert.True(onScreenAt(right - 40));
                Assert.False(onScreenAt(right - 39));
            }
        }

        /// <summary>
        /// Tray item 0 hides and shows the window, and its text flips between the two labels. Item
        /// 6 must bring a hidden window back with the timer visible too.
        /// </summary>
        [Fact]
        public void TrayHidesAndShowsTheWindowAndForcesItBack()
        {
            using (RunningApp app = RunningApp.Start())
            {
                var tray = app.F<ContextMenuStrip>("trayMenu");
                ToolStripItem show = app.Ui(() => tray.Items[0]);
                app.Ui(() => show.PerformClick());
                Assert.False(app.Ui(() => app.Form.Visible));
                Assert.Equal("显示倒计时", app.Ui(() => show.Text));
                app.Ui(() => show.PerformClick());
                Assert.True(app.Ui(() => app.Form.Visible));
                Assert.Equal("隐藏倒计时", app.Ui(() => show.Text));
                app.Ui(() => show.PerformClick());
                app.Ui(() => tray.Items[6].PerformClick());
                Assert.True(app.Ui(() => app.Form.Visible && app.Form.IsTimerVisible()));
            }
        }

        /// <summary>
        /// TimeUnit 1 reads TotalTime 90 as seconds. Item 1 carries the paused label and starts the
        /// count, and its label is checked after the tray has been shown. Item 2 resets to 90 and
        /// stops.
        /// </summary>
        [Fact]
        public void TrayPausesContinuesAndResets()
        {
            using (RunningApp app = RunningApp.Start(With("TotalTime", 90, "TimeUnit", 1)))
            {
                var tray = app.F<ContextMenuStrip>("trayMenu");
                Assert.Equal("继续计时", app.Ui(() => tray.Items[1].Text));
                app.Ui(() => tray.Items[1].PerformClick());
                Assert.True(Counting(app));
                app.Ui(() => tray.Show(new Point(5, 5)));
                Assert.Equal("暂停计时", app.Ui(() => tray.Items[1].Text));
                app.Ui(() => tray.Close());
                app.Ui(() => app.Form.SetRemainingSeconds(10));
                app.Ui(() => tray.Items[2].PerformClick());
                Assert.False(Counting(app));
                Assert.Equal(90, Remaining(app));
            }
        }

        /// <summary>
        /// Item 7 starts the log file next to the program and a second click stops it. A 2.3 s run
        /// at one sample a second must give 3 or 4 None results between the header and the end
        /// marker, a range that allows for timing.
        /// </summary>
        [Fact]
        public void TrayLogCollectionWritesAHeaderAndASampleASecond()
        {
            using (RunningApp app = RunningApp.Start())
            {
                string path = Path.Combine(Application.StartupPath, "检测日志.txt");
                var tray = app.F<ContextMenuStrip>("trayMenu");
                ToolStripItem log = app.Ui(() => tray.Items[7]);
                app.Ui(() => log.PerformClick());
                Assert.Equal("停止收集日志", app.Ui(() => log.Text));
                app.Pump(2300);
                app.Ui(() => log.PerformClick());
                Assert.Equal("开始收集日志（30秒）", app.Ui(() => log.Text));
                string text = File.ReadAllText(path);
                Assert.StartsWith("=== 801倒计时 检测日志 ===", text);
                Assert.InRange(Regex.Matches(text, "检测结果：None").Count, 3, 4);
                Assert.Contains("=== 记录结束", text);
            }
        }

        /// <summary>
        /// Tray item 9 exits, so Program.Main must return.
        /// </summary>
        [Fact]
        public void TrayExitEndsTheProgram()
        {
            using (RunningApp app = RunningApp.Start())
            {
                var tray = app.F<ContextMenuStrip>("trayMenu");
                app.Ui(() => tray.Items[9].PerformClick());
                Assert.True(app.Exited());
            }
        }

        /// <summary>
        /// With ShowToolTip 1, OnMouseEnter fills the tooltip with the state, remaining and total
        /// time and the share remaining. With 0 it sets no text.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void HoveringShowsTheStatusTooltipWhenItIsOn(int showToolTip)
        {
            using (RunningApp app = RunningApp.Start(With("ShowToolTip", showToolTip)))
            {
                app.Ui(() => RunningApp.Call(app.Form, "OnMouseEnter", EventArgs.Empty));
                string tip = app.Ui(() => app.F<ToolTip>("slideToolTip").GetToolTip(app.Form));
                if (showToolTip == 1) Assert.Equal("状态：已暂停\n剩余：13:20 / 总时长：13:20（100%）", tip);
                else Assert.True(string.IsNullOrEmpty(tip));
            }
        }

        /// <summary>
        /// PPTAuto starts the pptTimer poll at load. One poll finds no show here, leaves the
        /// interval at 2000 ms and does not start the count. Turning the feature off stops the
        /// poll.
        /// </summary>
        [Fact]
        public void TheFullScreenPollRunsWhileAFeatureIsOnAndFindsNoShowHere()
        {
            using (RunningApp app = RunningApp.Start(With("PPTAuto", 1)))
            {
                var poll = app.F<Timer>("pptTimer");
                Assert.True(app.Ui(() => poll.Enabled));
                app.Run("PptTimer_Tick", null, EventArgs.Empty);
                Assert.Equal(2000, app.Ui(() => poll.Interval));
                Assert.False(Counting(app));
                app.Ui(() => app.Form.TogglePptAuto());
                Assert.False(app.Ui(() => poll.Enabled));
            }
        }

        /// <summary>
        /// PureSlideMode shows P-- while no page is known and needs the poll by itself.
        /// </summary>
        [Fact]
        public void PureSlideModeShowsPWithoutAPage()
        {
            using (RunningApp app = RunningApp.Start(With("PureSlideMode", 1)))
            {
                Assert.Equal("P--", Display(app));
                Assert.True(app.Ui(() => app.F<Timer>("pptTimer").Enabled));
                // Turning another slide feature on and off again leaves the poll running for this mode.
                app.Ui(() => { app.Form.TogglePptAuto(); app.Form.TogglePptAuto(); });
                Assert.True(app.Ui(() => app.F<Timer>("pptTimer").Enabled));
                app.Ui(() => { app.Form.ToggleShowSlideInfo(); app.Form.ToggleShowSlideInfo(); });
                Assert.True(app.Ui(() => app.F<Timer>("pptTimer").Enabled));
            }
        }

        /// <summary>
        /// A new full-screen state counts only after two equal readings in a row. A lone true
        /// between falses returns false, false again returns true, and a second true in a row
        /// returns true and sets settledFullscreen.
        /// </summary>
        [Fact]
        public void AFullScreenChangeCountsOnlyWhenSeenTwiceInARow()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Func<bool, bool> confirm = state => (bool)app.Run("ConfirmStableFullscreen", state);
                Assert.True(confirm(false));
                Assert.False(confirm(true));
                Assert.True(confirm(false));
                Assert.False(confirm(true));
                Assert.True(confirm(true));
                Assert.True(app.F<bool?>("settledFullscreen").Value);
            }
        }

        /// <summary>
        /// Names are compared without regard to case, so A and a are one document and only B
        /// reports a change. A null name reports nothing and keeps ppt:c:\b.pptx. A pid: key is
        /// replaced by the next named document without reporting it as new.
        /// </summary>
        [Fact]
        public void SmartTrackingReportsANewDocumentButNotAPidFallback()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Func<string, bool> track = name =>
                {
                    // The cached name stands in for what COM would read during a running show.
                    RunningApp.Set(app.Form, "cachedPresentationName", name);
                    RunningApp.Set(app.Form, "nameBackoffUntil", DateTime.UtcNow.AddMinutes(1));
                    return (bool)app.Run("TrackSmartDocument", Form1.FullscreenKind.SlideShow, IntPtr.Zero);
                };
                Assert.False(track(@"C:\A.pptx"));
                Assert.False(track(@"c:\a.pptx"));
                Assert.True(track(@"C:\B.pptx"));
                Assert.False(track(null));
                Assert.Equal(@"ppt:c:\b.pptx", app.F<string>("smartDocKey"));
                RunningApp.Set(app.Form, "smartDocKey", "pid:1234");
                RunningApp.Set(app.Form, "smartDocProcessId", 1234);
                Assert.False(track(@"C:\C.pptx"));
                Assert.Equal(@"ppt:c:\c.pptx", app.F<string>("smartDocKey"));
            }
        }

        /// <summary>
        /// The second read right after the first is spaced out and not counted as a failure, so
        /// pageFailCount is 1. Clearing lastPageSampleTime lets each later read through. The third
        /// failure sets pageBackoffUntil more than 2 s ahead, and ResetComSampleState sets the
        /// count back to zero.
        /// </summary>
        [Fact]
        public void PageReadsAreSpacedAndBackOffAfterThreeFailures()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Func<string> read = () => (string)app.Run("ReadPageInfoThrottled", IntPtr.Zero);
                Assert.Null(read());
                Assert.Null(read());
                Assert.Equal(1, app.F<int>("pageFailCount"));
                RunningApp.Set(app.Form, "lastPageSampleTime", DateTime.MinValue);
                Assert.Null(read());
                RunningApp.Set(app.Form, "lastPageSampleTime", DateTime.MinValue);
                Assert.Null(read());
                Assert.Equal(3, app.F<int>("pageFailCount"));
                Assert.True(app.F<DateTime>("pageBackoffUntil") > DateTime.UtcNow.AddSeconds(2));
                app.Run("ResetComSampleState");
                Assert.Equal(0, app.F<int>("pageFailCount"));
            }
        }
    }
}
