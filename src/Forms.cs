/*
 * Holds the user interface: a shared font and colour palette, the borderless full-screen display
 * window, and the settings window. MainForm edits one AppSettings instance, saves it, switches the
 * startup entry through AutoStart, and opens KioskForm modally while hidden, reappearing when the
 * display closes. KioskForm creates a WebView2 environment whose data folder sits beside the
 * executable. It turns off dev tools, the status bar and default context menus, navigates to the
 * saved URL, and reports load or engine failures in a strip at the top. Esc closes the display
 * only when ExitWithEsc is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace BrowserKiosk
{
    internal static class Theme
    {
        internal static readonly Font Base;
        internal static readonly Font Title;
        internal static readonly Font Small;

        internal static readonly Color HeaderStart = Color.FromArgb(19, 92, 168);
        internal static readonly Color HeaderEnd = Color.FromArgb(0, 148, 186);
        internal static readonly Color WindowBack = Color.FromArgb(246, 248, 251);
        internal static readonly Color Text = Color.FromArgb(38, 48, 64);
        internal static readonly Color Muted = Color.FromArgb(110, 122, 138);
        internal static readonly Color Ok = Color.FromArgb(0, 128, 68);
        internal static readonly Color Warn = Color.FromArgb(178, 58, 48);

        static Theme()
        {
            // 优先使用微软雅黑，兼顾 Win10/Win11 与 Windows Server 的默认字体
            FontFamily family;
            // The FontFamily constructor throws when a family is not installed, which drives this
            // fallback chain ending at the system message-box font.
            try
            {
                family = new FontFamily("Microsoft YaHei UI");
            }
            catch
            {
                try
                {
                    family = new FontFamily("Microsoft YaHei");
                }
                catch
                {
                    family = SystemFonts.MessageBoxFont.FontFamily;
                }
            }
            // Created once and shared by both forms and the header drawing.
            Base = new Font(family, 9F);
            Title = new Font(family, 14F, FontStyle.Bold);
            Small = new Font(family, 8.25F);
        }
    }

    /// <summary>
    /// 全屏、无边框「免打扰」展示窗口。
    /// 只负责展示链接，不提供地址栏，也不弹右键菜单（可选支持 Esc 退出）。
    /// </summary>
    internal sealed class KioskForm : Form
    {
        private readonly AppSettings _settings;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        private readonly Label _status;

        internal KioskForm(AppSettings settings)
        {
            _settings = settings;

            Text = "BrowserKiosk";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Sizes the window to the primary screen's full bounds instead of maximizing, so the
            // taskbar area is covered and other monitors are not used.
            Bounds = Screen.PrimaryScreen.Bounds;
            TopMost = settings.TopMost;
            BackColor = Color.Black;
            // Lets the form see key presses before focused children, feeding the OnKeyDown
            // override.
            KeyPreview = true;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.None;

            _webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            _webView.Dock = DockStyle.Fill;
            _webView.DefaultBackgroundColor = Color.Black;
            // The WebView can keep keyboard focus itself, so Esc is also watched on the control
            // directly.
            _webView.KeyDown += OnKeyDown;
            Controls.Add(_webView);

            _status = new Label();
            _status.Text = "正在加载…";
            _status.AutoSize = false;
            _status.Dock = DockStyle.Top;
            _status.Height = 28;
            _status.TextAlign = ContentAlignment.MiddleCenter;
            _status.BackColor = Color.FromArgb(20, 20, 20);
            _status.ForeColor = Color.WhiteSmoke;
            _status.Font = Theme.Base;
            Controls.Add(_status);
            // Index 0 puts the WebView first in z-order, so docking sizes it last. It then fills
            // only the space below the 28-pixel status strip instead of lying under it.
            Controls.SetChildIndex(_webView, 0);
        }

        /// <summary>
        /// async void lets the window appear while WebView2 starts. All awaited work sits inside
        /// the try, so failures end up as a status message and a log line.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            try
            {
                // WebView2 keeps its profile data here, beside the executable. If the directory
                // cannot be created, the catch below reports it.
                string userData = Path.Combine(Program.AppDirectory, "WebView2Data");
                Directory.CreateDirectory(userData);

                Microsoft.Web.WebView2.Core.CoreWebView2Environment environment =
                    await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userData);

                // CoreWebView2 is only available after this completes, so the settings and
                // handlers below must come after it.
                await _webView.EnsureCoreWebView2Async(environment);

                Microsoft.Web.WebView2.Core.CoreWebView2 core = _webView.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.ProcessFailed += OnProcessFailed;
                // Attached before Navigate so the first navigation's result is seen. Success hides
                // the strip; failure keeps it visible with the error status.
                core.NavigationCompleted += delegate (object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
                {
                    if (args.IsSuccess)
                    {
                        _status.Visible = false;
                    }
                    else
                    {
                        _status.Visible = true;
                        _status.Text = "页面加载失败：" + args.WebErrorStatus + "（按 Esc 退出）";
                    }
                };

                core.Navigate(_settings.Url);
            }
            catch (Exception ex)
            {
                _status.Visible = true;
                _status.Text = "WebView2 初始化失败：" + ex.Message + "（按 Esc 退出）";
                Program.LogLine("WebView2 初始化失败：" + ex);
            }

            // Runs whether or not initialization succeeded, so an error strip is also brought to
            // the foreground.
            Activate();
        }

        /// <summary>
        /// Only logs and displays the failure kind; no reload or re-creation is attempted here.
        /// </summary>
        private void OnProcessFailed(object sender, Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e)
        {
            Program.LogLine("WebView2 进程异常：" + e.ProcessFailedKind);
            _status.Visible = true;
            _status.Text = "浏览器内核异常退出：" + e.ProcessFailedKind;
        }

        /// <summary>
        /// Shared by the WebView's KeyDown and the form override. Close ends either ShowDialog in
        /// OpenKiosk or Application.Run in Main.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape && _settings.ExitWithEsc)
            {
                e.Handled = true;
                Close();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Forwards keys seen through KeyPreview to the same handler.
            OnKeyDown(this, e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Taking focus once visible matters when launched at login, when another window may
            // hold the foreground.
            Activate();
            BringToFront();
        }
    }

    /// <summary>
    /// 设置与启动界面（中文）。
    /// 在这里填写链接、勾选开机自启等，点「立即全屏打开」直接进入展示。
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The same instance is handed to KioskForm, so the TopMost and Esc boxes, which write it
        /// directly, affect the next display even without saving.
        /// </summary>
        private readonly AppSettings _settings;
        private TextBox _txtUrl;
        private CheckBox _chkAutoStart;
        private CheckBox _chkTopMost;
        private CheckBox _chkEsc;
        private Button _btnOpen;
        private Button _btnSave;
        private Button _btnExit;
        private Label _lblStatus;
        private TextBox _txtLog;
        /// <summary>
        /// Set while the display dialog is open; OpenKiosk and SaveFromUi return early while it is
        /// set.
        /// </summary>
        private bool _busy;
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Suppresses the CheckedChanged handlers while values are set from code, both during
        /// LoadSettings and during the rollback in ApplyAutoStart.
        /// </summary>
        private bool _initializing = true;

        internal MainForm(AppSettings settings)
        {
            _settings = settings ?? new AppSettings();
            BuildInterface();
            // Must run before _initializing is cleared. Otherwise setting the auto-start box would
            // call ApplyAutoStart and rewrite the Startup entry on every launch.
            LoadSettings();
            _initializing = false;
            UpdateStatus();
            AppendLog("程序目录：" + Program.AppDirectory);
            AppendLog("配置文件：" + AppSettings.ConfigPath);
            AppendLog("WebView2 内核：" + GetWebView2Version());
        }

        private void BuildInterface()
        {
            SuspendLayout();
            Text = "浏览器全屏展示";
            Font = Theme.Base;
            BackColor = Theme.WindowBack;
            ClientSize = new Size(640, 412);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // 顶部渐变标题栏
            Panel header = new Panel();
            header.Location = new Point(0, 0);
            header.Size = new Size(ClientSize.Width, 64);
            header.Dock = DockStyle.Top;

            Label headerTitle = new Label();
            headerTitle.Text = "浏览器全屏展示";
            headerTitle.ForeColor = Color.White;
            headerTitle.Font = Theme.Title;
            headerTitle.AutoSize = true;
            headerTitle.Location = new Point(18, 8);
            headerTitle.BackColor = Color.Transparent;

            Label headerSubtitle = new Label();
            headerSubtitle.Text = "内嵌 WebView2 内核 · 全屏置顶 · 支持开机自启";
            headerSubtitle.ForeColor = Color.FromArgb(222, 240, 252);
            headerSubtitle.Font = Theme.Base;
            headerSubtitle.AutoSize = true;
            headerSubtitle.Location = new Point(20, 38);
            headerSubtitle.BackColor = Color.Transparent;

            header.Controls.Add(headerTitle);
            header.Controls.Add(headerSubtitle);
            // Paints a horizontal gradient and a small right-aligned caption, vertically centred
            // on the subtitle line. For example, a 640-wide header and an 80-wide caption give x =
            // 640 - 80 - 14 = 546. Math.Max keeps the caption at least 8 px from the left and not
            // above the top.
            header.Paint += delegate (object sender, PaintEventArgs e)
            {
                // LinearGradientBrush throws on an empty rectangle, so painting is skipped when
                // the header has no area.
                if (header.ClientRectangle.Width <= 0 || header.ClientRectangle.Height <= 0)
                {
                    return;
                }
                using (LinearGradientBrush brush = new LinearGradientBrush(
                    header.ClientRectangle, Theme.HeaderStart, Theme.HeaderEnd,
                    LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(brush, header.ClientRectangle);
                }
                Size credit = TextRenderer.MeasureText(e.Graphics, "by DordaVan", Theme.Small);
                int creditY = headerSubtitle.Top + (headerSubtitle.Height - credit.Height) / 2;
                TextRenderer.DrawText(e.Graphics, "by DordaVan", Theme.Small,
                    new Point(Math.Max(8, header.ClientSize.Width - credit.Width - 14),
                              Math.Max(0, creditY)),
                    Color.FromArgb(206, 228, 244, 255),
                    TextFormatFlags.NoPrefix);
            };
            header.Resize += delegate (object sender, EventArgs e)
            {
                // The gradient and caption position depend on width, so the whole header is
                // redrawn on every resize.
                header.Invalidate();
            };
            Controls.Add(header);

            // 链接地址
            GroupBox gbUrl = new GroupBox();
            gbUrl.Text = "链接地址";
            gbUrl.Location = new Point(16, 76);
            gbUrl.Size = new Size(608, 74);
            gbUrl.ForeColor = Color.FromArgb(46, 66, 96);
            _txtUrl = new TextBox();
            _txtUrl.Location = new Point(14, 30);
            _txtUrl.Size = new Size(580, 26);
            _txtUrl.Font = new Font(Theme.Base.FontFamily, 10F);
            _txtUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtUrl.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Enter in the URL box opens the display directly, and the key press is not
                    // passed on as a character.
                    e.SuppressKeyPress = true;
                    OpenKiosk();
                }
            };
            gbUrl.Controls.Add(_txtUrl);
            Controls.Add(gbUrl);

            // 选项
            GroupBox gbOptions = new GroupBox();
            gbOptions.Text = "选项";
            gbOptions.Location = new Point(16, 158);
            gbOptions.Size = new Size(608, 92);
            gbOptions.ForeColor = Color.FromArgb(46, 66, 96);

            _chkAutoStart = new CheckBox();
            _chkAutoStart.Text = "开机后自动全屏打开此链接";
            _chkAutoStart.Location = new Point(14, 24);
            _chkAutoStart.Size = new Size(420, 22);
            _chkAutoStart.ForeColor = Theme.Text;
            // Applies to the Startup folder as soon as it is clicked. The other two boxes only
            // change the in-memory settings until a save.
            _chkAutoStart.CheckedChanged += delegate (object sender, EventArgs e)
            {
                if (!_initializing)
                {
                    ApplyAutoStart();
                }
            };

            _chkTopMost = new CheckBox();
            _chkTopMost.Text = "窗口始终置顶";
            _chkTopMost.Location = new Point(14, 50);
            _chkTopMost.Size = new Size(220, 22);
            _chkTopMost.ForeColor = Theme.Text;
            _chkTopMost.CheckedChanged += delegate (object sender, EventArgs e)
            {
                if (!_initializing)
                {
                    _settings.TopMost = _chkTopMost.Checked;
                }
            };

            _chkEsc = new CheckBox();
            _chkEsc.Text = "允许按 Esc 退出全屏";
            _chkEsc.Location = new Point(250, 50);
            _chkEsc.Size = new Size(220, 22);
            _chkEsc.ForeColor = Theme.Text;
            _chkEsc.CheckedChanged += delegate (object sender, EventArgs e)
            {
                if (!_initializing)
                {
                    _settings.ExitWithEsc = _chkEsc.Checked;
                }
            };

            gbOptions.Controls.Add(_chkAutoStart);
            gbOptions.Controls.Add(_chkTopMost);
            gbOptions.Controls.Add(_chkEsc);
            Controls.Add(gbOptions);

            // 操作按钮
            _btnOpen = new Button();
            _btnOpen.Text = "立即全屏打开";
            _btnOpen.Location = new Point(16, 262);
            _btnOpen.Size = new Size(150, 40);
            _btnOpen.FlatStyle = FlatStyle.System;
            _btnOpen.Click += delegate (object sender, EventArgs e)
            {
                OpenKiosk();
            };
            Controls.Add(_btnOpen);
            // Enter anywhere else on the form also triggers the open button.
            AcceptButton = _btnOpen;

            _btnSave = new Button();
            _btnSave.Text = "保存设置";
            _btnSave.Location = new Point(178, 262);
            _btnSave.Size = new Size(110, 40);
            _btnSave.FlatStyle = FlatStyle.System;
            _btnSave.Click += delegate (object sender, EventArgs e)
            {
                SaveFromUi();
            };
            Controls.Add(_btnSave);

            _btnExit = new Button();
            _btnExit.Text = "退出";
            _btnExit.Location = new Point(300, 262);
            _btnExit.Size = new Size(90, 40);
            _btnExit.FlatStyle = FlatStyle.System;
            _btnExit.Click += delegate (object sender, EventArgs e)
            {
                Close();
            };
            Controls.Add(_btnExit);

            // 状态
            _lblStatus = new Label();
            _lblStatus.Location = new Point(16, 310);
            _lblStatus.Size = new Size(608, 20);
            _lblStatus.AutoSize = false;
            _lblStatus.ForeColor = Theme.Muted;
            _lblStatus.Font = Theme.Small;
            Controls.Add(_lblStatus);

            // 日志
            _txtLog = new TextBox();
            _txtLog.Location = new Point(16, 334);
            _txtLog.Size = new Size(608, 62);
            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.BackColor = Color.White;
            _txtLog.ForeColor = Theme.Text;
            _txtLog.BorderStyle = BorderStyle.FixedSingle;
            _txtLog.Font = new Font("Consolas", 8.5F);
            _txtLog.WordWrap = true;
            Controls.Add(_txtLog);

            ResumeLayout(false);
            PerformLayout();
        }

        private void LoadSettings()
        {
            _txtUrl.Text = _settings.Url;
            // Reflects the Startup folder itself rather than the AutoStart value from the ini
            // file, so the two can differ until the next save.
            _chkAutoStart.Checked = AutoStart.IsEnabled();
            _chkTopMost.Checked = _settings.TopMost;
            _chkEsc.Checked = _settings.ExitWithEsc;
            _toolTip.SetToolTip(_txtUrl, "要全屏展示的链接，保存后写入 BrowserKiosk.ini");
        }

        private void UpdateStatus()
        {
            bool enabled = AutoStart.IsEnabled();
            _lblStatus.Text = enabled
                ? "开机自启：已启用（" + AutoStart.Describe() + "，登录后自动全屏打开）"
                : "开机自启：未启用";
            _lblStatus.ForeColor = enabled ? Theme.Ok : Theme.Muted;
        }

        /// <summary>
        /// On success the setting is saved with no dialog. On failure the box is flipped back under
        /// _initializing, so the revert does not re-enter this method. The status line is refreshed
        /// in both cases.
        /// </summary>
        private void ApplyAutoStart()
        {
            bool enabled = _chkAutoStart.Checked;
            try
            {
                AutoStart.SetEnabled(enabled);
                _settings.AutoStart = enabled;
                SaveQuietly();
                AppendLog(enabled ? "已开启开机自启。" : "已关闭开机自启。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "写入「启动」文件夹失败：" + ex.Message + Environment.NewLine + Environment.NewLine +
                    "当前运行环境权限受限。可以这样做：" + Environment.NewLine +
                    "1) 右键本程序 → “以管理员身份运行”，再勾选一次；或" + Environment.NewLine +
                    "2) 手动把本程序的快捷方式放进 shell:startup（快捷方式“目标”后面加一个空格和 --autostart）。",
                    "设置开机自启失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // 回滚界面状态，避免界面上显示「已启用」但实际并未启用
                _initializing = true;
                // Restores the box to its previous state.
                _chkAutoStart.Checked = !enabled;
                _initializing = false;
            }
            UpdateStatus();
        }

        private bool ApplyUiToSettings()
        {
            string url;
            string message;
            // On failure nothing in _settings changes, and the box is focused and selected for
            // editing.
            if (!UrlHelper.TryNormalize(_txtUrl.Text, out url, out message))
            {
                MessageBox.Show(this, message, "链接地址无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtUrl.Focus();
                _txtUrl.SelectAll();
                return false;
            }
            // The normalized URL replaces the box text, so the user sees exactly what will be
            // saved and opened.
            _txtUrl.Text = url;
            _settings.Url = url;
            _settings.TopMost = _chkTopMost.Checked;
            _settings.ExitWithEsc = _chkEsc.Checked;
            _settings.AutoStart = _chkAutoStart.Checked;
            return true;
        }

        private bool SaveFromUi()
        {
            if (_busy)
            {
                return false;
            }
            if (!ApplyUiToSettings())
            {
                return false;
            }
            try
            {
                _settings.Save();
                AppendLog("已保存：" + AppSettings.ConfigPath);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void SaveQuietly()
        {
            try
            {
                _settings.Save();
            }
            catch
            {
            }
        }

        private void OpenKiosk()
        {
            if (_busy)
            {
                return;
            }
            // Opening requires a successful save. SaveFromUi applies the UI again itself, and a
            // failure at either step shows its own message so nothing opens.
            if (!ApplyUiToSettings() || !SaveFromUi())
            {
                return;
            }

            // ShowDialog blocks this handler until the display closes. The finally restores the
            // form, the button and the flag even if the display throws.
            _busy = true;
            _btnOpen.Enabled = false;
            Hide();
            try
            {
                // A form shown with ShowDialog is not disposed when it closes, so the using
                // disposes it.
                using (KioskForm form = new KioskForm(_settings))
                {
                    form.ShowDialog();
                }
            }
            finally
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
                _btnOpen.Enabled = true;
                _busy = false;
                AppendLog("已退出全屏展示。");
            }
        }

        private void AppendLog(string message)
        {
            if (IsDisposed)
            {
                return;
            }
            // Marshals calls from other threads onto the UI thread. If BeginInvoke fails, the
            // message is dropped.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action<string>(AppendLog), message);
                }
                catch
                {
                }
                return;
            }
            _txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine);
            // Each on-screen entry is also appended to the log file.
            Program.LogLine(message);
        }

        private static string GetWebView2Version()
        {
            try
            {
                // Throws when no runtime is found; the message then goes into the displayed text
                // instead.
                return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception ex)
            {
                return "未找到（" + ex.Message + "）";
            }
        }
    }
}
