/*
 * Tests the countdown styles three ways: drawing each style directly with CountdownStyles, loading
 * custom background files through BackgroundImageLoader and a started app, and choosing a style
 * and an image mode in the style picker Form4, which is opened from the settings window. Apps that
 * need a given style or background get it through stored settings passed to RunningApp.Start.
 * TwoFrameGif builds an animated file on disk so the frame delays and the animation timer can be
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static _quateVel.Tests.RunningApp;

namespace _quateVel.Tests
{
    /// <summary>The countdown styles, the custom background image and the style picker.</summary>
    public class StyleTests
    {
        /// <summary>A looping 1×1 GIF with two frames of different colours, shown for 5 and 30 hundredths.</summary>
        private static string TwoFrameGif()
        {
            var bytes = new List<byte>(Encoding.ASCII.GetBytes("GIF89a"));
            bytes.AddRange(new byte[] { 1, 0, 1, 0, 0x80, 0, 0, 255, 0, 0, 0, 0, 255, 0x21, 0xFF, 11 });
            bytes.AddRange(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            bytes.AddRange(new byte[] { 3, 1, 0, 0, 0 });
            // Each tuple gives one frame's delay in hundredths of a second and the data byte of
            // its single pixel.
            foreach (var (delay, pixel) in new[] { (5, 0x44), (30, 0x4C) })
            {
                bytes.AddRange(new byte[] { 0x21, 0xF9, 4, 0, (byte)delay, 0, 0, 0 });
                bytes.AddRange(new byte[] { 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0 });
                bytes.AddRange(new byte[] { 2, 2, (byte)pixel, 1, 0 });
            }
            bytes.Add(0x3B);
            // The file goes to a fixed name in the temp folder, overwriting any earlier copy, and
            // its path is returned.
            string path = Path.Combine(Path.GetTempPath(), "quatevel-two-frames.gif");
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        [Fact]
        public void ACardClickStoresTheStyleAndTheWindowTakesIt()
        {
            using (RunningApp app = RunningApp.Start())
            {
                app.Click("settingsMenuItem");
                Form2 settings = RunningApp.WaitFor(() => Application.OpenForms.OfType<Form2>().FirstOrDefault(f => f.IsHandleCreated));
                // The style button click is posted with BeginInvoke, so the test continues while
                // the picker window is open.
                app.Ui(() => app.Form.BeginInvoke((Action)(() => RunningApp.Call(RunningApp.Get(settings, "styleButton"), "OnClick", EventArgs.Empty))));
                Form4 picker = RunningApp.WaitFor(() => Application.OpenForms.OfType<Form4>().FirstOrDefault(f => f.IsHandleCreated));
                var mode = (ComboBox)RunningApp.Get(picker, "modeCombo");
                // Mode index 4 is stored at once as CustomBgMode 4 and read by the overlay as
                // Stretch, while the picker is still open.
                app.Ui(() => mode.SelectedIndex = 4);
                Assert.Equal(4, RunningApp.Setting("CustomBgMode"));
                Assert.Equal(BackgroundImageMode.Stretch, app.F<BackgroundImageMode>("backgroundImageMode"));
                var cards = (Panel[])RunningApp.Get(picker, "stylePanels");
                // A card click stores the style and closes the picker. WaitFor returns once the
                // picker is disposed, so the checks run after that.
                app.Ui(() => RunningApp.Call(cards[2], "OnClick", EventArgs.Empty));
                RunningApp.WaitFor(() => picker.IsDisposed ? picker : null);
                Assert.Equal(2, RunningApp.Setting("Style"));
                Assert.Equal((int)CountdownStyleKind.Capsule, app.Ui(() => app.Form.GetCountdownStyleKind()));
            }
        }

        [Fact]
        public void EachStyleDrawsADifferentBackground()
        {
            var drawings = new List<string>();
            // Every style is drawn on a 140×70 bitmap with the same colours and no image. Every
            // third pixel in each direction is then joined into a fingerprint string: 24 rows by
            // 47 columns, or 1128 samples per style.
            foreach (CountdownStyleKind kind in CountdownStyles.All)
            {
                using (var bitmap = new Bitmap(140, 70))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                        CountdownStyles.DrawBackground(g, new Rectangle(0, 0, 140, 70), kind, Color.White, Color.FromArgb(33, 150, 243), null, BackgroundImageMode.Fit);
                    var pixels = new StringBuilder();
                    for (int y = 0; y < 70; y += 3)
                        for (int x = 0; x < 140; x += 3)
                            pixels.Append(bitmap.GetPixel(x, y).ToArgb()).Append(',');
                    drawings.Add(pixels.ToString());
                }
            }
            // Eight distinct fingerprints and eight distinct names mean no two styles look or are
            // named alike, and Default must come first.
            Assert.Equal(8, drawings.Distinct().Count());
            Assert.Equal(8, CountdownStyles.All.Select(CountdownStyles.GetName).Distinct().Count());
            Assert.Equal(CountdownStyleKind.Default, CountdownStyles.All[0]);
        }

        [Fact]
        public void ACustomGifLoadsWithItsFramesAndDelaysAndAdvances()
        {
            string gif = TwoFrameGif();
            using (RunningApp app = RunningApp.Start(With("Style", (int)CountdownStyleKind.CustomImage, "CustomBgPath", gif)))
            {
                var image = app.F<Image>("customBackgroundImage");
                var animation = app.F<Timer>("backgroundTimer");
                Assert.Equal(2, app.Ui(() => image.GetFrameCount(FrameDimension.Time)));
                int[] delays = app.F<int[]>("backgroundFrameDelays");
                // Delays are kept in milliseconds: 5 hundredths becomes 50, and 30 becomes 300.
                Assert.Equal(50, delays[0]);
                // libgdiplus keeps only the active frame's delay, so there the second frame takes
                // the 100 ms that a frame without its own entry gets.
                Assert.Contains(delays[1], new[] { 300, 100 });
                Assert.True(app.Ui(() => animation.Enabled));
                // The expected next index is worked out from the current one before the tick,
                // wrapping 1 back to 0. The tick must then move to that frame and set the timer
                // interval to its delay.
                int next = app.Ui(() =>
                {
                    int frame = (app.F<int>("backgroundFrameIndex") + 1) % 2;
                    RunningApp.Call(app.Form, "BackgroundTimer_Tick", null, EventArgs.Empty);
                    return frame;
                });
                Assert.Equal(next, app.F<int>("backgroundFrameIndex"));
                Assert.Equal(delays[next], app.Ui(() => animation.Interval));
                // Another style drops the image and stops the animation.
                app.Ui(() => app.Form.ApplyStyle(CountdownStyleKind.Default));
                Assert.Null(app.F<Image>("customBackgroundImage"));
                Assert.False(app.Ui(() => animation.Enabled));
            }
        }

        [Fact]
        public void AFileThatIsNotAnImageIsRefusedWithAReason()
        {
            string fake = Path.Combine(Path.GetTempPath(), "quatevel-not-an-image.png");
            File.WriteAllText(fake, "just text");
            // A text file with a .png name fails to load, leaves no image or stream, and gives a
            // reason. A path that does not exist gives a different reason.
            Assert.False(BackgroundImageLoader.TryLoad(fake, out Image image, out MemoryStream stream, out string reason));
            Assert.Null(image);
            Assert.Null(stream);
            Assert.Contains("图片", reason);
            Assert.False(BackgroundImageLoader.TryLoad(fake + ".missing", out image, out stream, out reason));
            Assert.Contains("无法读取", reason);
            // Started with that file, the app keeps the custom-image style but holds no image.
            using (RunningApp app = RunningApp.Start(With("Style", (int)CountdownStyleKind.CustomImage, "CustomBgPath", fake)))
            {
                Assert.Null(app.F<Image>("customBackgroundImage"));
                Assert.Equal((int)CountdownStyleKind.CustomImage, app.Ui(() => app.Form.GetCountdownStyleKind()));
            }
        }

        [Fact]
        public void ABadStyleIndexFallsBackToDefaultAndABadModeToFit()
        {
            // An unknown style index and an out-of-range mode fall back to Default and Fit instead
            // of failing the start.
            using (RunningApp app = RunningApp.Start(With("Style", 99, "CustomBgMode", 9)))
            {
                Assert.Equal((int)CountdownStyleKind.Default, app.Ui(() => app.Form.GetCountdownStyleKind()));
                Assert.Equal(BackgroundImageMode.Fit, app.F<BackgroundImageMode>("backgroundImageMode"));
            }
            // A mode stored as the string 3 rather than as a number also ends at Fit.
            using (RunningApp app = RunningApp.Start(With("CustomBgMode", "3")))
                Assert.Equal(BackgroundImageMode.Fit, app.F<BackgroundImageMode>("backgroundImageMode"));
        }
    }
}
