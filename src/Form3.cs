/*
 * Shows a fixed 5-by-6 grid of clickable swatches, one for each foreground/background pair in
 * colorPairs, each painted as a foreground half over a background half. Clicking a swatch raises
 * ColorSelected with that pair, writes both colors to the current user's registry key as ARGB
 * integers, and closes the form. InitializeComponent must run before the constructor's loop,
 * because it creates the panel array that the loop wires up, and its 30 panels match the 30 pairs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace _quateVel
{
    public class Form3 : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Created in InitializeComponent; panel i shows and selects colorPairs[i].
        /// </summary>
        private Panel[] colorPanels;
        public event Action<Color, Color> ColorSelected;

        /// <summary>
        /// Each entry is (text color, background color), and its index is its panel index, so
        /// reordering entries moves them in the grid.
        /// </summary>
        private readonly (Color fore, Color back)[] colorPairs = new[]
        {
            (Color.White, Color.Black),
            (Color.Black, Color.White),
            (Color.White, Color.FromArgb(244, 67, 54)),
            (Color.White, Color.FromArgb(233, 30, 99)),
            (Color.White, Color.FromArgb(156, 39, 176)),
            (Color.White, Color.FromArgb(103, 58, 183)),
            (Color.White, Color.FromArgb(63, 81, 181)),
            (Color.White, Color.FromArgb(33, 150, 243)),
            (Color.White, Color.FromArgb(3, 169, 244)),
            (Color.White, Color.FromArgb(0, 188, 212)),
            (Color.White, Color.FromArgb(0, 150, 136)),
            (Color.White, Color.FromArgb(76, 175, 80)),
            (Color.White, Color.FromArgb(255, 87, 34)),
            (Color.White, Color.FromArgb(121, 84, 139)),
            (Color.White, Color.FromArgb(96, 125, 139)),
            (Color.White, Color.FromArgb(55, 71, 79)),
            (Color.White, Color.FromArgb(27, 94, 32)),
            (Color.White, Color.FromArgb(183, 28, 28)),
            (Color.White, Color.FromArgb(26, 35, 126)),
            (Color.White, Color.FromArgb(0, 77, 64)),
            (Color.White, Color.FromArgb(74, 20, 140)),
            (Color.White, Color.FromArgb(230, 81, 0)),
            (Color.FromArgb(33, 33, 33), Color.FromArgb(255, 193, 7)),
            (Color.FromArgb(33, 33, 33), Color.FromArgb(205, 220, 57)),
            (Color.FromArgb(46, 125, 50), Color.FromArgb(255, 249, 196)),
            (Color.FromArgb(33, 33, 33), Color.FromArgb(128, 203, 196)),
            (Color.FromArgb(33, 33, 33), Color.FromArgb(144, 202, 249)),
            (Color.FromArgb(33, 33, 33), Color.FromArgb(244, 143, 177)),
            (Color.FromArgb(33, 33, 33), Color.FromArgb(206, 147, 216)),
            (Color.FromArgb(33, 33, 33), Color.FromArgb(255, 204, 128))
        };

        public Form3()
        {
            InitializeComponent();
            for (int i = 0; i < colorPanels.Length; i++)
            {
                // Copies i so each handler keeps its own index; otherwise every lambda would see
                // the loop variable's final value of 30 and index past the array.
                int idx = i;
                colorPanels[i].Paint += (s, e) => DrawColorPanel(e.Graphics, colorPairs[idx]);
                colorPanels[i].Click += (s, e) =>
                {
                    // Listeners are notified before the save and the close; with no subscriber the
                    // choice is still saved.
                    ColorSelected?.Invoke(colorPairs[idx].fore, colorPairs[idx].back);
                    SaveColorToRegistry(colorPairs[idx].fore, colorPairs[idx].back);
                    Close();
                };
            }
        }

        private void DrawColorPanel(Graphics g, (Color fore, Color back) pair)
        {
            // The swatch is split into a top 60x30 band in the foreground color and a bottom 60x30
            // band in the background color, together filling the 60x60 panel.
            using (SolidBrush fore = new SolidBrush(pair.fore)) g.FillRectangle(fore, new Rectangle(0, 0, 60, 30));
            using (SolidBrush back = new SolidBrush(pair.back)) g.FillRectangle(back, new Rectangle(0, 30, 60, 30));
        }

        private void SaveColorToRegistry(Color fore, Color back)
        {
            // 记录了用户的颜色配置
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\\\quateVel");
            // ToArgb stores each color as a signed 32-bit integer, which Form4 turns back into a
            // Color with Color.FromArgb.
            key.SetValue("ForeColor", fore.ToArgb());
            key.SetValue("BackColor", back.ToArgb());
            key.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays the panels out five per row at a 70-pixel pitch from (30, 30); for example panel 7
        /// lands in column 2, row 1 at (170, 100), and the sixth row ends at y=440 inside the
        /// 460-high client area.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ClientSize = new Size(420, 460);
            Name = "Form3";
            Text = "配色选择";
            int cols = 5;
            colorPanels = new Panel[30];
            for (int i = 0; i < 30; i++)
            {
                colorPanels[i] = new Panel();
                colorPanels[i].Size = new Size(60, 60);
                colorPanels[i].Location = new Point(30 + (i % cols) * (60 + 10), 30 + (i / cols) * (60 + 10));
                colorPanels[i].BorderStyle = BorderStyle.FixedSingle;
                Controls.Add(colorPanels[i]);
            }
        }

        #endregion
    }
}
