/*
 * Drives the settings window Form2 through a RunningApp instance and checks where each control
 * takes effect: in the overlay window at once, in stored settings after the window closes, or in
 * the web server. OpenSettings clicks the settings menu item and waits for a live Form2. Control
 * reads a named member of that window and casts it. Tests change controls and close the window
 * inside app.Ui. They then read stored values with RunningApp.Setting, and overlay state through
 * Form1 getters or app.F.
 */
using System;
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
    /// <summary>The settings window Form2, opened from the program's menus.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Takes only a Form2 whose handle exists and that is not disposed, so a window closed
        /// earlier in the same test is not picked up again when the test reopens settings.
        /// </summary>
        private static Form2 OpenSettings(RunningApp app)
        {
            app.Click("settingsMenuItem");
            return RunningApp.WaitFor(() => Application.OpenForms.OfType<Form2>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed));
        }

        /// <summary>
        /// Looks the control up by name through RunningApp.Get, and the cast to T fails if that
        /// member holds another type.
        /// </summary>
        private static T Control<T>(Form2 settings, string name) => (T)RunningApp.Get(settings, name);

        /// <summary>
        /// Reads the overlay's countdown text, for example 13:20 for the 800 seconds a fresh start
        /// shows (13 × 60 + 20).
        /// </summary>
        private static string Display(RunningApp app) => app.Ui(() => app.Form.GetDisplayText());

        [Fact]
        public void BothMenusOpenOneSettingsWindow()
        {
            using (RunningApp app = RunningApp.Start())
            {
                var tray = app.F<ContextMenuStrip>("trayMenu");
                // Settings is opened first from the tray menu item at index 4, then from the main
                // menu and from the tray again. The count check shows the later opens add no
                // second window.
                app.Ui(() => tray.Items[4].PerformClick());
                Form2 settings = RunningApp.WaitFor(() => Application.OpenForms.OfType<Form2>().FirstOrDefault());
                app.Click("settingsMenuItem");
                app.Ui(() => tray.Items[4].PerformClick());
                Assert.Equal(1, app.Ui(() => Application.OpenForms.OfType<Form2>().Count()));
                Assert.Equal("设置", app.Ui(() => settings.Text));
            }
        }

        [Fact]
        public void TheTotalTimeSetHereIsUsedByTheNextReset()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Form2 settings = OpenSettings(app);
                app.Ui(() =>
                {
                    // Two with unit index 0 is stored as TotalTime 2 and TimeUnit 0, and closing
                    // the window leaves the running countdown as it was.
                    Control<NumericUpDown>(settings, "totalTimeBox").Value = 2;
                    Control<ComboBox>(settings, "timeUnitCombo").SelectedIndex = 0;
                    settings.Close();
                });
                Assert.Equal(2, RunningApp.Setting("TotalTime"));
                Assert.Equal(0, RunningApp.Setting("TimeUnit"));
                // Closing the window keeps the remaining time.
                Assert.Equal("13:20", Display(app));
                // Reset reads the new total: 2 minutes gives 02:00.
                app.Click("resetMenuItem");
                Assert.Equal("02:00", Display(app));

                settings = OpenSettings(app);
                // Reopening shows the stored total, so the box is filled from settings rather than
                // left at its default.
                Assert.Equal(2, app.Ui(() => Control<NumericUpDown>(settings, "totalTimeBox").Value));
                app.Ui(() =>
                {
                    // Unit index 1 makes 90 count as seconds, so the next reset gives 90 s, shown
                    // as 01:30.
                    Control<ComboBox>(settings, "timeUnitCombo").SelectedIndex = 1;
                    Control<NumericUpDown>(settings, "totalTimeBox").Value = 90;
                    settings.Close();
                });
                app.Click("resetMenuItem");
                Assert.Equal("01:30", Display(app));
            }
        }

        [Fact]
        public void AColourPickedThroughItReachesTheOverlay()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Form2 settings = OpenSettings(app);
                // The button click is posted with BeginInvoke rather than run inside app.Ui, so
                // the test goes on while the picker window is open and can find it with WaitFor.
                app.Ui(() => app.Form.BeginInvoke((Action)(() => RunningApp.Call(Control<Button>(settings, "colorButton"), "OnClick", EventArgs.Empty))));
                Form3 picker = RunningApp.WaitFor(() => Application.OpenForms.OfType<Form3>().FirstOrDefault(f => f.IsHandleCreated));
                var swatches = (Panel[])RunningApp.Get(picker, "colorPanels");
                // Clicking the third swatch recolours the overlay at once, to background 244,67,54
                // with white text, before the settings window closes.
                app.Ui(() => RunningApp.Call(swatches[2], "OnClick", EventArgs.Empty));
                int red = Color.FromArgb(244, 67, 54).ToArgb();
                Assert.Equal(red, app.Ui(() => app.Form.GetDisplayBackColor()));
                Assert.Equal(Color.White.ToArgb(), app.Ui(() => app.Form.GetDisplayForeColor()));
                app.Ui(() => settings.Close());
                // After Close the colour is stored as its ARGB integer, and the overlay keeps it.
                Assert.Equal(red, RunningApp.Setting("BackColor"));
                Assert.Equal(red, app.Ui(() => app.Form.GetDisplayBackColor()));
            }
        }

        [Fact]
        public void APortChangeMovesTheServerWhenTheWindowCloses()
        {
            using (RunningApp app = RunningApp.Start())
            {
                // FreePort supplies the port the server is to move to.
                int port = RunningApp.FreePort();
                Form2 settings = OpenSettings(app);
                // Changing the box alone does not move the server; the old port still answers
                // while the window is open.
                app.Ui(() => Control<NumericUpDown>(settings, "webPortBox").Value = port);
                Assert.Equal(HttpStatusCode.OK, app.Http("/status").StatusCode);
                app.Ui(() => settings.Close());
                // After Close the server answers on the new port and no longer on the old one, so
                // the call to the old port throws.
                Assert.Equal(port, app.Ui(() => app.Form.GetWebServerPort()));
                Assert.Equal(HttpStatusCode.OK, app.Http("/status", port: port).StatusCode);
                Assert.ThrowsAny<Exception>(() => app.Http("/status"));
            }
        }

        [Fact]
        public void ItOpensWithTheStoredValuesOrTheReadersDefaults()
        {
            // Five values are stored before start. The later asserts check, for keys left empty,
            // the defaults the window shows.
            using (RunningApp app = RunningApp.Start(With("PreAlertSeconds", 10, "SmartPptTiming", 0, "Opacity", 200, "RemoteSettings", 0, "WebPassword", "pw")))
            {
                Form2 settings = OpenSettings(app);
                app.Ui(() =>
                {
                    Assert.Equal(10, Control<NumericUpDown>(settings, "preAlertBox").Value);
                    Assert.False(Control<CheckBox>(settings, "smartTimingCheck").Checked);
                    Assert.Equal(200, Control<TrackBar>(settings, "opacityBar").Value);
                    Assert.False(Control<CheckBox[]>(settings, "permissionChecks")[5].Checked);
                    Assert.Equal("pw", Control<TextBox>(settings, "passwordBox").Text);
                    // The port box shows the port the server is actually running on.
                    Assert.Equal(app.Port, Control<NumericUpDown>(settings, "webPortBox").Value);
                    // Nothing stored: what Form1 uses without a value.
                    Assert.Equal(800, Control<NumericUpDown>(settings, "totalTimeBox").Value);
                    Assert.Equal("秒", Control<ComboBox>(settings, "timeUnitCombo").Text);
                    Assert.True(Control<CheckBox>(settings, "toolTipCheck").Checked);
                    Assert.True(Control<CheckBox[]>(settings, "permissionChecks")[0].Checked);
                    Assert.False(Control<CheckBox>(settings, "pptAutoCheck").Checked);
                    Assert.Equal(16, Control<NumericUpDown>(settings, "paddingBox").Value);
                    Assert.Equal(16, Control<NumericUpDown>(settings, "fontSizeBox").Value);
                    Assert.Equal("微波炉.mp3", Control<ComboBox>(settings, "soundFileCombo").SelectedItem);
                });
                // Opening writes nothing.
                Assert.Null(RunningApp.Setting("Padding"));
                Assert.Null(RunningApp.Setting("TotalTime"));
            }
        }

        [Fact]
        public void AppearanceControlsChangeTheOverlayWhileOpen()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Form2 settings = OpenSettings(app);
                app.Ui(() =>
                {
                    // Opacity, font size and padding reach the overlay while the window is still
                    // open. The test expects trackbar value 125 to give a layer opacity of 0.5.
                    Control<TrackBar>(settings, "opacityBar").Value = 125;
                    Control<NumericUpDown>(settings, "fontSizeBox").Value = 40;
                    Control<NumericUpDown>(settings, "paddingBox").Value = 4;
                });
                Assert.Equal(0.5, app.F<double>("layerOpacity"));
                Assert.Equal(40, app.Ui(() => app.Form.GetFontSize()));
                Assert.Equal(4, app.Ui(() => app.Form.GetPaddingValue()));
                // The font dialog starts from the new size.
                Assert.Equal(40f, app.Ui(() => settings.CurrentLabelFont.Size));
                app.Ui(() => settings.Close());
                // Closing stores the raw control values, so Opacity is saved as 125, not 0.5.
                Assert.Equal(125, RunningApp.Setting("Opacity"));
                Assert.Equal(40, RunningApp.Setting("FontSizeSlider"));
                Assert.Equal(4, RunningApp.Setting("Padding"));
                Assert.Equal(40, app.Ui(() => app.Form.GetFontSize()));
            }
        }

        [Fact]
        public void SwitchesAreStoredAsDwordsAndTakeEffectWhenTheWindowCloses()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Form2 settings = OpenSettings(app);
                app.Ui(() =>
                {
                    Control<CheckBox>(settings, "allowNegativeCheck").Checked = true;
                    Control<CheckBox>(settings, "preAlertCheck").Checked = true;
                    Control<NumericUpDown>(settings, "preAlertBox").Value = 10;
                    Control<CheckBox>(settings, "toolTipCheck").Checked = false;
                    Control<CheckBox>(settings, "presenterModeCheck").Checked = true;
                    settings.Close();
                });
                // Switches are written as 1 and 0. After Close the overlay's fields match them:
                // negative counting allowed, a 10 s pre-alert, no tooltips and presenter mode 1.
                Assert.Equal(1, RunningApp.Setting("AllowNegative"));
                Assert.Equal(0, RunningApp.Setting("ShowToolTip"));
                Assert.True(app.Ui(() => app.Form.IsAllowNegativeEnabled()));
                Assert.True(app.F<bool>("preAlertEnabled"));
                Assert.Equal(10, app.F<int>("preAlertSeconds"));
                Assert.False(app.F<bool>("tooltipEnabled"));
                Assert.Equal(1, app.Ui(() => app.Form.GetPresenterMode()));
            }
        }

        [Fact]
        public void CaptureModeTurnsOnAndOffWhenTheWindowClosesAndShapesTheWindow()
        {
            using (RunningApp app = RunningApp.Start())
            {
                // The same app is switched on and then off, so the second pass checks that turning
                // capture mode off undoes what the first pass turned on.
                foreach (bool on in new[] { true, false })
                {
                    Form2 settings = OpenSettings(app);
                    app.Ui(() =>
                    {
                        Control<CheckBox>(settings, "captureModeCheck").Checked = on;
                        settings.Close();
                    });
                    // The checks follow Pump(300), since the switch happens after the window has
                    // closed rather than inside Close.
                    app.Pump(300);
                    Assert.Equal(on ? 1 : 0, RunningApp.Setting("ShowInTaskbar"));
                    Assert.Equal(on, app.Ui(() => app.Form.ShowInTaskbar));
                    Assert.Equal(on, app.F<bool>("captureMode"));
                    // In capture mode the window takes the style's rounded shape.
                    Assert.Equal(on, app.Ui(() => app.Form.Region != null));
                    // The switch keeps the other settings and adds no second quick menus.
                    Assert.Equal(app.Port, app.Ui(() => app.Form.GetWebServerPort()));
                    Assert.Equal(11, app.Ui(() => app.F<ContextMenuStrip>("contextMenuStrip1").Items.Count));
                }
            }
        }

        [Fact]
        public void TheChosenSoundFilePlaysAtZero()
        {
            // A second sound file is made by copying the default one under a new name, so the
            // combo can offer it. The finally block deletes the copy even when the test fails.
            string bell = Path.Combine(Application.StartupPath, "src", "铃声.mp3");
            File.Copy(Path.Combine(Application.StartupPath, "src", "微波炉.mp3"), bell, true);
            try
            {
                using (RunningApp app = RunningApp.Start(With("Flash", 0)))
                {
                    Form2 settings = OpenSettings(app);
                    app.Ui(() =>
                    {
                        Control<ComboBox>(settings, "soundFileCombo").SelectedItem = "铃声.mp3";
                        Control<CheckBox>(settings, "soundCheck").Checked = true;
                        settings.Close();
                    });
                    // With one second left, a single Timer1_Tick brings the countdown to zero. The
                    // test sees the play attempt through the captured error text, which must name
                    // the chosen file.
                    app.Ui(() => app.Form.SetRemainingSeconds(1));
                    string error = RunningApp.CaptureError(() => app.Run("Timer1_Tick", null, EventArgs.Empty));
                    Assert.Contains("铃声.mp3", error);
                }
            }
            finally
            {
                File.Delete(bell);
            }
        }

        [Fact]
        public void APasswordAndAPermissionTakeEffectAtOnce()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Form2 settings = OpenSettings(app);
                app.Ui(() =>
                {
                    // The password and the permission apply without closing the window, so /status
                    // now needs a login.
                    Control<TextBox>(settings, "passwordBox").Text = "pw";
                    Control<CheckBox[]>(settings, "permissionChecks")[0].Checked = false;
                });
                Assert.Equal(HttpStatusCode.Unauthorized, app.Http("/status").StatusCode);
                Assert.Equal(HttpStatusCode.NoContent, app.Http("/login", "pw").StatusCode);
                // After login, settime still answers 204 but is ignored because permission 0 is
                // off. The time stays at 800, and SetTime is already stored as 0.
                Assert.Equal(HttpStatusCode.NoContent, app.Http("/settime", "5").StatusCode);
                Assert.Equal(800, app.Ui(() => app.Form.GetRemainingSeconds()));
                Assert.Equal(0, RunningApp.Setting("SetTime"));
            }
        }
    }
}
