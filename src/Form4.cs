/*
 * Lets the user pick one of eight countdown styles from painted preview cards, choose how a custom
 * background image is laid out, and see the main window's current size. On construction it reads
 * the saved colors, style, image mode and image path from the current user's registry key, so the
 * previews pass the saved foreColor, backColor, customImage and imageMode to
 * CountdownStyles.DrawBackground. Clicking a card saves the style, raises StyleSelected and closes
 * the form; the custom-image card first requires a usable image. Changing the mode combo saves the
 * mode and raises ImageModeChanged at once, without closing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace _quateVel
{
    public class Form4 : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Panel[] stylePanels;
        public event Action<CountdownStyleKind> StyleSelected;
        public event Action<BackgroundImageMode> ImageModeChanged;

        /// <summary>
        /// Keeps the enum's zero value when the registry holds no valid style, and decides which
        /// card gets the bold name and blue border in DrawPreview.
        /// </summary>
        private CountdownStyleKind currentStyle;
        private BackgroundImageMode imageMode = BackgroundImageMode.Fit;
        private Color foreColor = Color.White;
        private Color backColor = Color.Black;
        /// <summary>
        /// customImage and customImageStream are replaced and disposed as a pair in every place
        /// they change.
        /// </summary>
        private Image customImage;
        private MemoryStream customImageStream;
        private ComboBox modeCombo;
        private Label resolutionLabel;
        private Timer resolutionTimer;

        public Form4()
        {
            // Order matters: InitializeComponent creates stylePanels, and LoadCurrentFromRegistry
            // must run before CreateFooterControls because the combo's first selection is taken
            // from imageMode.
            InitializeComponent();
            LoadCurrentFromRegistry();
            LoadCustomImage();
            CreateFooterControls();
            // Stops the polling timer and releases the loaded image and its stream when the dialog
            // closes.
            FormClosed += (s, e) =>
            {
                resolutionTimer.Stop();
                resolutionTimer.Dispose();
                customImage?.Dispose();
                customImageStream?.Dispose();
            };
            for (int i = 0; i < stylePanels.Length; i++)
            {
                int idx = i;
                // Card i previews and selects CountdownStyles.All[i]; idx is copied so each
                // handler keeps its own index instead of the loop's final value.
                stylePanels[i].Paint += (s, e) =>
                    DrawPreview(e.Graphics, stylePanels[idx].ClientRectangle, CountdownStyles.All[idx]);
                stylePanels[i].Click += (s, e) => SelectStyle(CountdownStyles.All[idx]);
            }
        }

        private void CreateFooterControls()
        {
            // 图片显示模式下拉框
            const int footerY = 232;
            Label modeLabel = new Label
            {
                Text = "图片显示：",
                AutoSize = true,
                Font = new Font("微软雅黑", 9F, FontStyle.Bold),
                Location = new Point(15, footerY + 4)
            };
            // The combo is placed 10 pixels after the measured label width, so the label text
            // never overlaps it.
            int modeLabelWidth = TextRenderer.MeasureText(modeLabel.Text, modeLabel.Font).Width;

            modeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("微软雅黑", 9F, FontStyle.Bold),
                Location = new Point(15 + modeLabelWidth + 10, footerY),
                Size = new Size(140, 28)
            };
            // Item positions map directly to BackgroundImageMode values through casts in both
            // directions, so their order must follow that enum.
            modeCombo.Items.AddRange(new object[] { "平铺", "居中", "适应", "填充", "拉伸" });
            // Set before the handler is attached, so the first selection neither rewrites the
            // registry nor raises ImageModeChanged.
            modeCombo.SelectedIndex = (int)imageMode;
            modeCombo.SelectedIndexChanged += ModeCombo_SelectedIndexChanged;
            Controls.Add(modeLabel);
            Controls.Add(modeCombo);

            // 窗口分辨率显示
            resolutionLabel = new Label
            {
                Text = "窗口分辨率：-",
                AutoSize = true,
                Font = new Font("微软雅黑", 9F),
                Location = new Point(15, footerY + 38)
            };
            Controls.Add(resolutionLabel);

            // Polls twice a second; the direct call fills the label before the first tick.
            resolutionTimer = new Timer { Interval = 500 };
            resolutionTimer.Tick += ResolutionTimer_Tick;
            resolutionTimer.Start();
            ResolutionTimer_Tick(null, EventArgs.Empty);
        }

        private void ModeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, which has no matching mode.
            if (modeCombo.SelectedIndex < 0) return;
            imageMode = (BackgroundImageMode)modeCombo.SelectedIndex;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\\\quateVel"))
            {
                key.SetValue("CustomBgMode", modeCombo.SelectedIndex);
            }
            // Repaints every card so that previews drawn with an image pick up the new layout
            // mode.
            foreach (Panel p in stylePanels) p.Invalidate();
            ImageModeChanged?.Invoke(imageMode);
        }

        private void ResolutionTimer_Tick(object sender, EventArgs e)
        {
            Form1 mainForm = null;
            // Uses the first open Form1; if none is open the label shows a dash.
            foreach (Form f in Application.OpenForms)
            {
                if (f is Form1)
                {
                    mainForm = (Form1)f;
                    break;
                }
            }
            if (mainForm == null)
            {
                resolutionLabel.Text = "窗口分辨率：-";
            }
            else
            {
                resolutionLabel.Text = $"窗口分辨率：{mainForm.GetDisplayWidth()} × {mainForm.GetDisplayHeight()}";
            }
        }

        private void LoadCurrentFromRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel"))
            {
                if (key != null)
                {
                    var fc = key.GetValue("ForeColor");
                    var bc = key.GetValue("BackColor");
                    var style = key.GetValue("Style");
                    var mode = key.GetValue("CustomBgMode");
                    // The stored mode is accepted only if it is an int within the range of
                    // CountdownStyles.ImageModes; otherwise the Fit default stays.
                    if (mode is int modeIdx && modeIdx >= 0 && modeIdx < CountdownStyles.ImageModes.Length)
                    {
                        imageMode = (BackgroundImageMode)modeIdx;
                    }
                    // Colors are read back from the ARGB integers that Form3 writes; missing
                    // values leave white on black.
                    if (fc != null) foreColor = Color.FromArgb((int)fc);
                    if (bc != null) backColor = Color.FromArgb((int)bc);
                    if (style != null)
                    {
                        int idx = (int)style;
                        // Out-of-range style indexes are ignored, so currentStyle keeps its
                        // default.
                        if (idx >= 0 && idx < CountdownStyles.All.Length)
                            currentStyle = (CountdownStyleKind)idx;
                    }
                }
            }
        }

        private static string ReadCustomBgPath()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel"))
            {
                // Returns null when the key is missing, or when the value is absent or not a
                // string.
                return key?.GetValue("CustomBgPath") as string;
            }
        }

        // 启动时，如果已有记录的自定义背景，则尝试加载
        private void LoadCustomImage()
        {
            string path = ReadCustomBgPath();
            // A recorded path whose file is gone, or an image that fails to load, is skipped
            // without a message and the loader's reason is discarded, which leaves customImage
            // null.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
            Image image;
            MemoryStream stream;
            string reason;
            if (BackgroundImageLoader.TryLoad(path, out image, out stream, out reason))
            {
                customImage?.Dispose();
                customImageStream?.Dispose();
                customImage = image;
                customImageStream = stream;
            }
        }

        // 确保已选择/加载了一张可用的自定义图片；成功返回 true。
        private bool EnsureCustomImage()
        {
            // Read before the dialog opens; if the user cancels, the method returns true only when
            // an image is already loaded and this saved path still points to an existing file.
            string existingPath = ReadCustomBgPath();

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择背景图片";
                dlg.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*";
                try
                {
                    // Opens the dialog in the folder of the previous image; exceptions from
                    // resolving that path are ignored so the dialog still opens.
                    if (!string.IsNullOrEmpty(existingPath) && System.IO.File.Exists(existingPath))
                        dlg.InitialDirectory = System.IO.Path.GetDirectoryName(existingPath);
                }
                catch { }

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    Image image;
                    MemoryStream stream;
                    string reason;
                    // On a failed load the warning shows the loader's reason, and the image
                    // already loaded and the saved path stay untouched.
                    if (!BackgroundImageLoader.TryLoad(dlg.FileName, out image, out stream, out reason))
                    {
                        MessageBox.Show(this, reason, "图片不可用", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    customImage?.Dispose();
                    customImageStream?.Dispose();
                    customImage = image;
                    customImageStream = stream;

                    // 只记录路径；图片数据永不写入注册表
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\\\quateVel"))
                    {
                        key.SetValue("CustomBgPath", dlg.FileName);
                    }
                    return true;
                }
            }
            // 用户取消选择：仅当此前选过可用图片时才沿用该风格
            return customImage != null && !string.IsNullOrEmpty(existingPath) && System.IO.File.Exists(existingPath);
        }

        private void SelectStyle(CountdownStyleKind kind)
        {
            // Choosing the custom-image card without a usable image returns early without saving
            // or closing, so the dialog stays open for another choice.
            if (kind == CountdownStyleKind.CustomImage && !EnsureCustomImage()) return;
            // Any other style drops the loaded image and its saved path, so cancelling a later
            // custom-image pick cannot fall back to the old image.
            if (kind != CountdownStyleKind.CustomImage) ClearCustomImage();
            currentStyle = kind;

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\\\quateVel"))
            {
                // Saved before the event is raised and the form closes.
                key.SetValue("Style", (int)kind);
            }
            StyleSelected?.Invoke(kind);
            Close();
        }

        private void ClearCustomImage()
        {
            customImage?.Dispose();
            customImageStream?.Dispose();
            customImage = null;
            customImageStream = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel", true))
                {
                    // DeleteValue with false does nothing when the value is absent, and registry
                    // errors are swallowed so clearing never stops the style from being selected.
                    key?.DeleteValue("CustomBgPath", false);
                }
            }
            catch { }
        }

        /// <summary>
        /// 背景绘制一律复用 CountdownStyles.DrawBackground。
        /// </summary>
        private void DrawPreview(Graphics g, Rectangle rect, CountdownStyleKind kind)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            // Keeps a 3-pixel margin and reserves 26 pixels at the bottom for the name; for a
            // 140x96 card the preview area is (3, 3, 134, 70) and the name band starts at y=75.
            Rectangle inner = new Rectangle(3, 3, rect.Width - 6, rect.Height - 26);

            // 透明风格的预览底色使用透明棋盘格
            if (kind == CountdownStyleKind.Transparent)
            {
                // Drawn before DrawBackground, so it sits underneath whatever that call paints.
                DrawCheckerboard(g, inner);
            }
            try
            {
                CountdownStyles.DrawBackground(g, inner, kind, foreColor, backColor, customImage, imageMode);
            }
            catch
            {
                // If the shared renderer throws, the card falls back to a plain backColor fill and
                // painting goes on.
                using (SolidBrush bg = new SolidBrush(backColor)) { g.FillRectangle(bg, inner); }
            }

            using (Font f = new Font("微软雅黑", 12F, FontStyle.Bold))
            using (SolidBrush fore = new SolidBrush(foreColor))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // A fixed sample time shows the foreground color against the style's background.
                g.DrawString("12:34", f, fore, inner, sf);
                // 风格名称在卡片外部，固定位于卡片最下方
                bool selected = (kind == currentStyle);
                using (Font nf = new Font("微软雅黑", 9F, selected ? FontStyle.Bold : FontStyle.Regular))
                using (SolidBrush nameBrush = new SolidBrush(Color.FromArgb(45, 45, 45)))
                {
                    RectangleF nameRect = new RectangleF(0, rect.Height - 21, rect.Width, 20);
                    g.DrawString(CountdownStyles.GetName(kind), nf, nameBrush, nameRect, sf);
                }
            }

            if (kind == currentStyle)
            {
                using (Pen p = new Pen(Color.FromArgb(0, 120, 215), 2))
                {
                    // The 2-pixel pen is centered on its path, so a 1-pixel inset with a size of
                    // width minus 2.5 keeps the whole stroke inside the panel: on a 140-wide card
                    // the right edge spans 137.5 to 139.5.
                    g.DrawRectangle(p, 1, 1, rect.Width - 2.5f, rect.Height - 2.5f);
                }
            }
        }

        /// <summary>
        /// Fills the area light, then paints 8-pixel dark cells wherever x+y is odd, clipping the
        /// last row and column; a 134-wide area gets 17 columns, the last one 6 pixels wide.
        /// </summary>
        private static void DrawCheckerboard(Graphics g, Rectangle rect)
        {
            using (SolidBrush light = new SolidBrush(Color.FromArgb(247, 247, 247)))
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(230, 230, 230)))
            {
                g.FillRectangle(light, rect);
                for (int y = 0; y * 8 < rect.Height; y++)
                {
                    for (int x = 0; x * 8 < rect.Width; x++)
                    {
                        if ((x + y) % 2 != 0)
                        {
                            Rectangle cell = new Rectangle(
                                rect.X + x * 8, rect.Y + y * 8,
                                Math.Min(8, rect.Right - (rect.X + x * 8)),
                                Math.Min(8, rect.Bottom - (rect.Y + y * 8)));
                            g.FillRectangle(dark, cell);
                        }
                    }
                }
            }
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
        /// Centers four 140x96 cards per row: startX = (620 - (4*140 + 3*10)) / 2 = 15, and the
        /// second row ends at y=220, just above the footer at 232.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ClientSize = new Size(620, 316); // 4卡+页脚两行的高度
            Name = "Form4";
            Text = "样式选择";
            int cols = 4;
            int cardW = 140;
            int cardH = 96;
            int gap = 10;
            int startX = (ClientSize.Width - (cols * cardW + (cols - 1) * gap)) / 2;
            int currentY = 18;
            stylePanels = new Panel[8];
            for (int i = 0; i < 8; i++)
            {
                stylePanels[i] = new Panel();
                stylePanels[i].Size = new Size(cardW, cardH);
                stylePanels[i].Location = new Point(startX + (i % cols) * (cardW + gap), currentY + (i / cols) * (cardH + gap));
                stylePanels[i].BackColor = Color.White;
                stylePanels[i].Cursor = Cursors.Hand;
                Controls.Add(stylePanels[i]);
            }
        }

        #endregion
    }
}
