/*
 * Builds a four-tab settings window in code and ties each control to a value under the current
 * user's registry key. The constructor first lays out the tabs. For each control it then reads the
 * stored value through ReadValue, falls back to a default and clamps the value into the control's
 * range. Only after that does it attach a handler that writes back through SaveValue and, for
 * appearance values, raises one of the public events. Total time and its unit are stored as a
 * pair, and the font, colour and style buttons open modal dialogs whose choices are forwarded as
 * events.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace _quateVel
{
    /// <summary>
    /// Settings window. Each control shows the stored value (or the reader's default), writes its
    /// value for the current user as soon as it changes and raises the matching event, so the
    /// countdown window follows at once. Form1 reloads every setting when this window closes.
    /// </summary>
    public class Form2 : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Font the font dialog opens with. The font size box replaces it with a copy at the new
        /// size, and a confirmed font dialog replaces it outright; while it is null the dialog
        /// opens at its own default.
        /// </summary>
        public Font CurrentLabelFont { get; set; }
        public event EventHandler<Font> FontSelected;
        public event EventHandler<int> OpacityChanged;
        public event Action<int> FontSizeChanged;
        public event Action<int> PaddingValueChanged;
        public event Action<Color, Color> ColorChanged;
        public event Action<CountdownStyleKind> CountdownStyleChanged;
        public event Action<BackgroundImageMode> ImageModeChanged;

        private TabControl tabs;
        private NumericUpDown totalTimeBox;
        private ComboBox timeUnitCombo;
        private CheckBox allowNegativeCheck;
        private CheckBox preAlertCheck;
        private NumericUpDown preAlertBox;
        private CheckBox soundCheck;
        private ComboBox soundFileCombo;
        private CheckBox toolTipCheck;
        private Button fontButton;
        private NumericUpDown fontSizeBox;
        private TrackBar opacityBar;
        private NumericUpDown paddingBox;
        private Button colorButton;
        private Button styleButton;
        private CheckBox captureModeCheck;
        private CheckBox pptAutoCheck;
        private CheckBox smartTimingCheck;
        private CheckBox slideInfoCheck;
        private CheckBox pureSlideCheck;
        private CheckBox presenterModeCheck;
        private NumericUpDown webPortBox;
        private TextBox passwordBox;
        /// <summary>
        /// Filled in the order of PermissionNames, so index i here, in PermissionNames and in
        /// PermissionTexts refers to one permission.
        /// </summary>
        private CheckBox[] permissionChecks;

        // 线控权限：注册表值名与显示文字，缺值视为允许
        private static readonly string[] PermissionNames =
        {
            "SetTime", "StartPauseReset", "RemoteWindowPosition", "RemoteAppearance",
            "RemoteFlashSound", "RemoteSettings", "RemotePresentation", "RemoteDocPreview"
        };
        /// <summary>
        /// Matched to PermissionNames by position; both hold eight entries and must keep the same
        /// length and order.
        /// </summary>
        private static readonly string[] PermissionTexts =
        {
            "设置时间", "启动/暂停/重置", "窗口位置", "字号与透明度",
            "闪烁与声音", "开关设置", "放映控制", "文档预览"
        };

        public Form2()
        {
            InitializeComponent();
            // Values are shown before the handlers are attached, so opening the window writes
            // nothing.
            LoadTotalTime();
            BindSwitch(allowNegativeCheck, "AllowNegative", false);
            BindSwitch(preAlertCheck, "PreAlert", false);
            BindNumber(preAlertBox, "PreAlertSeconds", 60, null);
            BindSwitch(soundCheck, "Sound", false);
            LoadSoundFiles();
            BindSwitch(toolTipCheck, "ShowToolTip", true);
            BindNumber(fontSizeBox, "FontSizeSlider", 16, size =>
            {
                // The font dialog starts from what the overlay shows.
                if (CurrentLabelFont != null) CurrentLabelFont = new Font(CurrentLabelFont.FontFamily, size, CurrentLabelFont.Style);
                FontSizeChanged?.Invoke(size);
            });
            BindNumber(paddingBox, "Padding", 16, value => PaddingValueChanged?.Invoke(value));
            // Stored values are clamped to the trackbar's 100 to 250 range, so a stored 40 shows
            // as 100, and a missing or non-DWORD value shows as 250. The clamped value is not
            // written back until the bar moves.
            opacityBar.Value = Math.Max(opacityBar.Minimum, Math.Min(opacityBar.Maximum, ReadValue("Opacity") is int o ? o : 250));
            opacityBar.ValueChanged += (s, e) =>
            {
                SaveValue("Opacity", opacityBar.Value);
                OpacityChanged?.Invoke(this, opacityBar.Value);
            };
            BindSwitch(captureModeCheck, "ShowInTaskbar", false);
            BindSwitch(pptAutoCheck, "PPTAuto", false);
            BindSwitch(smartTimingCheck, "SmartPptTiming", true);
            BindSwitch(slideInfoCheck, "ShowSlideInfo", false);
            BindSwitch(pureSlideCheck, "PureSlideMode", false);
            BindSwitch(presenterModeCheck, "PresenterMode", false);
            BindNumber(webPortBox, "WebPort", 9051, null);
            // Stored as a string and rewritten on every keystroke; an empty box stores an empty
            // string.
            passwordBox.Text = ReadValue("WebPassword") as string ?? "";
            passwordBox.TextChanged += (s, e) => SaveValue("WebPassword", passwordBox.Text);
            // Permission switches default to on, so a missing value counts as allowed.
            for (int i = 0; i < permissionChecks.Length; i++)
                BindSwitch(permissionChecks[i], PermissionNames[i], true);
            fontButton.Click += FontButton_Click;
            colorButton.Click += ColorButton_Click;
            styleButton.Click += StyleButton_Click;
        }

        private static object ReadValue(string name)
        {
            // Opened read-only. When the key does not exist yet, key is null and null is returned,
            // as for a missing value, which sends every caller to its default.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\quateVel"))
                return key?.GetValue(name);
        }

        private static void SaveValue(string name, object value)
        {
            // CreateSubKey creates the key on first save and opens it for writing. An int is
            // stored as a DWORD and a string as a string value, which is what the readers' type
            // checks expect.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\\\quateVel"))
                key.SetValue(name, value);
        }

        // 开关以 DWORD 1/0 保存，与读取处的 (int) 拆箱一致
        private static void BindSwitch(CheckBox box, string name, bool defaultOn)
        {
            // Only a stored DWORD of exactly 1 turns the box on; any other integer turns it off,
            // and a missing or non-integer value uses defaultOn.
            box.Checked = ReadValue(name) is int v ? v == 1 : defaultOn;
            box.CheckedChanged += (s, e) => SaveValue(name, box.Checked ? 1 : 0);
        }

        private static void BindNumber(NumericUpDown box, string name, int defaultValue, Action<int> changed)
        {
            // Out-of-range values are clamped; for example, a stored PreAlertSeconds of 5000 shows
            // as 3600 in the 1 to 3600 box. Setting Value here writes nothing because the handler
            // is attached afterwards.
            box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, ReadValue(name) is int v ? v : defaultValue));
            box.ValueChanged += (s, e) =>
            {
                // The decimal Value is cast to int so it is stored as a DWORD, and changed
                // receives the same integer.
                SaveValue(name, (int)box.Value);
                changed?.Invoke((int)box.Value);
            };
        }

        private void LoadTotalTime()
        {
            // Form1 starts at 800 seconds when no total time is stored.
            int total;
            object unit = ReadValue("TimeUnit");
            // Reading through Convert.ToString lets both a DWORD and a numeric string parse. If
            // the total fails to parse or the unit is not a DWORD, both fall back together to 800
            // in unit 1.
            if (!int.TryParse(Convert.ToString(ReadValue("TotalTime")), out total) || !(unit is int))
            {
                total = 800;
                unit = 1;
            }
            // The box's minimum is 1, so a stored 0 or negative total shows as 1.
            totalTimeBox.Value = Math.Max(totalTimeBox.Minimum, Math.Min(totalTimeBox.Maximum, total));
            // Index 0 is minutes and index 1 seconds, so any stored unit other than 0 selects
            // seconds.
            timeUnitCombo.SelectedIndex = (int)unit == 0 ? 0 : 1;
            // The reader needs both values, so a change to either writes both.
            totalTimeBox.ValueChanged += (s, e) => SaveTotalTime();
            timeUnitCombo.SelectedIndexChanged += (s, e) => SaveTotalTime();
        }

        private void SaveTotalTime()
        {
            SaveValue("TotalTime", (int)totalTimeBox.Value);
            SaveValue("TimeUnit", timeUnitCombo.SelectedIndex);
        }

        // 提示音只能是程序目录 src 下的 mp3 文件名
        private void LoadSoundFiles()
        {
            string dir = Path.Combine(Application.StartupPath, "src");
            if (Directory.Exists(dir))
            {
                // Only file names are listed and saved, not full paths; with no src folder the
                // list starts empty.
                foreach (string file in Directory.GetFiles(dir, "*.mp3"))
                    soundFileCombo.Items.Add(Path.GetFileName(file));
            }
            string current = ReadValue("SoundFile") as string ?? "微波炉.mp3";
            // A stored or default name that is not in the folder is still added, so the selection
            // and the saved value are kept.
            if (!soundFileCombo.Items.Contains(current)) soundFileCombo.Items.Add(current);
            soundFileCombo.SelectedItem = current;
            soundFileCombo.SelectedIndexChanged += (s, e) => SaveValue("SoundFile", (string)soundFileCombo.SelectedItem);
        }

        private void FontButton_Click(object sender, EventArgs e)
        {
            // The 8 to 72 limit matches the font size box's range.
            using (FontDialog dlg = new FontDialog { MinSize = 8, MaxSize = 72, ShowEffects = false })
            {
                if (CurrentLabelFont != null) dlg.Font = CurrentLabelFont;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Font font = dlg.Font;
                CurrentLabelFont = font;
                SaveValue("FontFamily", font.FontFamily.Name);
                SaveValue("FontSize", font.Size.ToString());
                SaveValue("FontStyle", (int)font.Style);
                // FontSizeSlider is applied after the font, so it must carry the same size.
                int size = (int)Math.Round(font.Size);
                SaveValue("FontSizeSlider", size);
                FontSelected?.Invoke(this, font);
                // If the size differs from the box, this raises the box's handler after
                // FontSelected. That handler saves FontSizeSlider again, rebuilds CurrentLabelFont
                // at the whole size and raises FontSizeChanged; for example, 13.5 pt chosen while
                // the box shows 16 leaves a 14 pt copy. An equal size raises nothing.
                fontSizeBox.Value = Math.Max(fontSizeBox.Minimum, Math.Min(fontSizeBox.Maximum, size));
            }
        }

        private void ColorButton_Click(object sender, EventArgs e)
        {
            using (Form3 picker = new Form3())
            {
                // Form3 saves the pair itself.
                picker.ColorSelected += (fore, back) => ColorChanged?.Invoke(fore, back);
                picker.ShowDialog(this);
            }
        }

        private void StyleButton_Click(object sender, EventArgs e)
        {
            using (Form4 picker = new Form4())
            {
                // Form4 saves the style and the image mode itself.
                picker.StyleSelected += kind => CountdownStyleChanged?.Invoke(kind);
                picker.ImageModeChanged += mode => ImageModeChanged?.Invoke(mode);
                picker.ShowDialog(this);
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

        private static TableLayoutPanel AddPage(TabControl tabs, string title)
        {
            // AutoSize lets the table grow with its rows, and the AutoScroll page scrolls once the
            // table grows taller than the tab.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            // Labels get a fixed 120-pixel column and controls take the remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            TabPage page = new TabPage(title) { AutoScroll = true };
            page.Controls.Add(table);
            tabs.TabPages.Add(page);
            return table;
        }

        // A row is a label and its control; without a label the control spans both columns.
        private static T AddRow<T>(TableLayoutPanel table, string label, T control) where T : Control
        {
            if (label != null)
                table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            control.Anchor = AnchorStyles.Left;
            table.Controls.Add(control);
            // Without the span, the next row's label would flow into the empty second cell and
            // shift every later row.
            if (label == null) table.SetColumnSpan(control, 2);
            return control;
        }

        private static CheckBox NewCheck(string text)
        {
            return new CheckBox { Text = text, AutoSize = true };
        }

        private static NumericUpDown NewNumber(int min, int max)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Width = 110 };
        }

        /// <summary>
        /// Row order follows the order of the AddRow calls, since each control flows into the next
        /// free cell.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ClientSize = new Size(420, 400);
            Name = "Form2";
            Text = "设置";
            tabs = new TabControl { Dock = DockStyle.Fill };
            Controls.Add(tabs);

            TableLayoutPanel timing = AddPage(tabs, "计时");
            totalTimeBox = AddRow(timing, "总时长：", NewNumber(1, int.MaxValue));
            timeUnitCombo = AddRow(timing, "单位：", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 });
            timeUnitCombo.Items.AddRange(new object[] { "分钟", "秒" });
            allowNegativeCheck = AddRow(timing, null, NewCheck("允许倒计时超过 00:00 继续计负数"));
            preAlertCheck = AddRow(timing, null, NewCheck("提前提醒（响铃并闪烁一次）"));
            preAlertBox = AddRow(timing, "提前秒数：", NewNumber(1, 3600));
            soundCheck = AddRow(timing, null, NewCheck("结束时播放提示音"));
            soundFileCombo = AddRow(timing, "提示音：", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
            toolTipCheck = AddRow(timing, null, NewCheck("鼠标悬停显示状态提示"));

            TableLayoutPanel look = AddPage(tabs, "外观");
            fontButton = AddRow(look, "字体：", new Button { Text = "选择字体…", AutoSize = true });
            fontSizeBox = AddRow(look, "字号：", NewNumber(8, 72));
            opacityBar = AddRow(look, "透明度：", new TrackBar { Minimum = 100, Maximum = 250, TickFrequency = 25, Width = 220 });
            paddingBox = AddRow(look, "内边距：", NewNumber(0, 20));
            colorButton = AddRow(look, "配色：", new Button { Text = "选择配色…", AutoSize = true });
            styleButton = AddRow(look, "样式：", new Button { Text = "选择样式…", AutoSize = true });
            captureModeCheck = AddRow(look, null, NewCheck("截屏模式（在任务栏显示，可被录屏捕获）"));

            TableLayoutPanel show = AddPage(tabs, "放映");
            pptAutoCheck = AddRow(show, null, NewCheck("全屏放映时自动开始计时"));
            smartTimingCheck = AddRow(show, null, NewCheck("智能计时（换文档才重新计时）"));
            slideInfoCheck = AddRow(show, null, NewCheck("显示放映页数"));
            pureSlideCheck = AddRow(show, null, NewCheck("纯页数模式（只显示页数）"));
            presenterModeCheck = AddRow(show, null, NewCheck("主持人模式（以按键翻页，不用 COM）"));

            TableLayoutPanel web = AddPage(tabs, "网页控制");
            webPortBox = AddRow(web, "端口：", NewNumber(1, 65535));
            passwordBox = AddRow(web, "密码（空为不需要）：", new TextBox { Width = 200, UseSystemPasswordChar = true });
            permissionChecks = new CheckBox[PermissionNames.Length];
            for (int i = 0; i < PermissionNames.Length; i++)
                permissionChecks[i] = AddRow(web, null, NewCheck("允许网页" + PermissionTexts[i]));
        }

        #endregion
    }
}
