/*
 * Builds the installer window in code and drives it through two background threads: a check thread
 * fills the labels and enables the install button, then an install thread sets up WebView2, closes
 * the design program, installs the desktop app or a portable copy, installs the add-on and
 * launches the app. The threads share _versions, _root, _osOk, _busy and _done with the window.
 * Every control change goes through Ui, which uses Dispatcher.Invoke, so a worker waits until the
 * UI thread has applied each change. One button starts, retries or finishes, depending on _busy
 * and _done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CDRQuickApp.Setup
{
    /// <summary>
    /// Install wizard, built in code. On load it checks the system, the WebView2 runtime, the
    /// installed design-program versions and the install root; "立即安装" then runs the install
    /// on a worker thread. AutoMode (/auto, started by the plug-in updater) starts the install by
    /// itself, closes the design program without asking and closes the window when done.
    /// </summary>
    public class SetupWindow : Window
    {
        readonly TextBlock _envText = new TextBlock { Margin = new Thickness(0, 12, 0, 0) };
        readonly TextBlock _wvText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        readonly TextBlock _corelText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Hidden until a scan finds no installed version. ShowVersions shows or hides it.
        /// </summary>
        readonly Button _pickButton = new Button { Content = "手动选择 CorelDRW.exe…", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        readonly TextBlock _rootText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        readonly ProgressBar _progress = new ProgressBar { Height = 8, Margin = new Thickness(0, 18, 0, 0), Maximum = 100 };
        readonly TextBlock _status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        /// <summary>
        /// Stays disabled until the check thread finishes on a supported system. IsDefault lets
        /// Enter trigger it.
        /// </summary>
        readonly Button _installButton = new Button { Content = "立即安装", Width = 120, Height = 32, IsDefault = true, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Right };

        /// <summary>
        /// ShowVersions replaces this list. StartInstall hands the current list to the install
        /// thread.
        /// </summary>
        List<CorelDetect.Found> _versions = new List<CorelDetect.Found>();
        string _root;
        /// <summary>
        /// Written by the check thread and read by StartInstall. It stays false until the check
        /// completes, so install cannot start before it.
        /// </summary>
        bool _osOk;
        /// <summary>
        /// True from StartInstall until success or Fail. It blocks closing the window and starting
        /// the install again.
        /// </summary>
        bool _busy;
        bool _done;

        public SetupWindow()
        {
            Title = SetupApp.ProductName + " 安装 v" + SetupApp.Version + (SetupApp.TestMode ? "（测试模式）" : "");
            Width = 540;
            Height = 460;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(28, 22, 28, 22) };
            panel.Children.Add(new TextBlock { Text = SetupApp.ProductName, FontSize = 24, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = SetupApp.Company + " · v" + SetupApp.Version, Foreground = Brushes.Gray });
            panel.Children.Add(_envText);
            panel.Children.Add(_wvText);
            panel.Children.Add(_corelText);
            panel.Children.Add(_pickButton);
            panel.Children.Add(_rootText);
            panel.Children.Add(_progress);
            panel.Children.Add(_status);

            // 点击安装即表示同意协议；链接走 Installer.OpenUrl（默认浏览器）
            var agree = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
            agree.Inlines.Add(new Run("点击「立即安装」即表示同意"));
            agree.Inlines.Add(Link("《用户协议》", SetupApp.EulaUrl));
            agree.Inlines.Add(new Run("和"));
            agree.Inlines.Add(Link("《隐私政策》", SetupApp.PrivacyUrl));

            var bottom = new DockPanel { Margin = new Thickness(28, 0, 28, 22), LastChildFill = true };
            DockPanel.SetDock(_installButton, Dock.Right);
            bottom.Children.Add(_installButton);
            bottom.Children.Add(agree);

            var root = new DockPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(panel);
            Content = root;

            _pickButton.Click += (s, e) => PickExe();
            _installButton.Click += (s, e) =>
            {
                // After success the same button reads 完成 and closes the window. Otherwise it
                // starts or retries the install.
                if (_done) { Close(); return; }
                StartInstall();
            };
            Loaded += (s, e) => StartCheck();
            Closing += (s, e) =>
            {
                // 安装进行中不允许关闭，避免留下半个安装
                if (_busy) e.Cancel = true;
            };
        }

        static Hyperlink Link(string text, string url)
        {
            var link = new Hyperlink(new Run(text));
            link.Click += (s, e) => Installer.OpenUrl(url);
            return link;
        }

        void Ui(Action a)
        {
            // Invoke is synchronous, so a worker thread blocks until the action has run on the UI
            // thread.
            Dispatcher.Invoke(a);
        }

        void Status(string text, bool error = false)
        {
            Ui(() =>
            {
                _status.Text = text;
                _status.Foreground = error ? Brushes.Firebrick : Brushes.DimGray;
            });
        }

        void Progress(double pct)
        {
            Ui(() => _progress.Value = pct);
        }

        // --- Checks: system, WebView2, design-program versions, install root ---
        void StartCheck()
        {
            Status("正在检测环境…");
            // Detection runs on a background thread so the window stays responsive. IsBackground
            // keeps it from holding the process open.
            new Thread(() =>
            {
                _osOk = EnvCheck.OsCompatible();
                string os = EnvCheck.OsLabel();
                bool admin = EnvCheck.IsAdmin();
                string wv = EnvCheck.WebView2Version();
                var versions = CorelDetect.Scan();
                string root = Installer.DefaultRoot();
                SetupLog.Write("CHECK os=" + os + " ok=" + _osOk + " admin=" + admin + " wv2=" + (wv ?? "none") +
                               " corel=" + versions.Count + " root=" + root);
                Ui(() =>
                {
                    _envText.Text = "系统：" + os + (admin ? "（管理员）" : "（普通用户）");
                    _wvText.Text = "WebView2 运行时：" + (wv != null ? wv : "未安装，安装时自动下载");
                    _root = root;
                    _rootText.Text = "安装位置：" + root;
                    ShowVersions(versions);
                    // On an unsupported system the button stays disabled, so AutoMode never starts
                    // an install.
                    if (!_osOk)
                    {
                        Status("当前系统不受支持（需要 Windows 7 及以上的 64 位系统）", true);
                        return;
                    }
                    _installButton.IsEnabled = true;
                    Status("准备就绪");
                    // AutoMode starts the install as soon as the checks pass, without user input.
                    if (SetupApp.AutoMode) StartInstall();
                });
            }) { IsBackground = true }.Start();
        }

        void ShowVersions(List<CorelDetect.Found> versions)
        {
            _versions = versions;
            // An empty list does not block installing. RunInstall then skips the plug-in and only
            // installs the desktop app.
            if (versions.Count == 0)
            {
                _corelText.Text = "未检测到 CorelDRAW，插件将不会安装；可手动选择 CorelDRW.exe。";
                _pickButton.Visibility = Visibility.Visible;
                return;
            }
            _corelText.Text = "已检测到：" + string.Join("、", versions.Select(c => c.DisplayName).ToArray());
            _pickButton.Visibility = Visibility.Collapsed;
        }

        // Used only when the scan found nothing: the user points at CorelDRW.exe.
        void PickExe()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择 CorelDRW.exe",
                Filter = "CorelDRW.exe|CorelDRW.exe",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, so cancel and a closed dialog both leave the
            // current state unchanged.
            if (dlg.ShowDialog(this) != true) return;
            var found = CorelDetect.FromExe(dlg.FileName);
            SetupLog.Write("PICK " + dlg.FileName + " -> " + (found == null ? "null" : found.AddonsDir));
            if (found == null)
            {
                Status("所选文件无效，请选择 CorelDRW.exe", true);
                return;
            }
            // A valid picked program replaces the detected list with that single entry.
            ShowVersions(new List<CorelDetect.Found> { found });
        }

        // --- Install ---
        void StartInstall()
        {
            // Repeated clicks, or AutoMode calling again, do nothing while an install runs or the
            // system is unsupported.
            if (_busy || !_osOk) return;
            _busy = true;
            _installButton.IsEnabled = false;
            _pickButton.IsEnabled = false;
            // The list and root are copied into locals before the thread starts, and the pick
            // button is disabled, so the install uses fixed values.
            var versions = _versions;
            string root = _root;
            new Thread(() => RunInstall(root, versions)) { IsBackground = true }.Start();
        }

        void RunInstall(string root, List<CorelDetect.Found> versions)
        {
            string exe = null;
            bool portable = false;
            try
            {
                // 1. WebView2 runtime
                if (EnvCheck.WebView2Version() == null)
                {
                    string cache = EnvCheck.DownloadCachePath();
                    Status("正在下载 WebView2 运行时…");
                    EnvCheck.DownloadWebView2(cache, (done, total) =>
                    {
                        // An unknown or zero total shows 0%. For example, 5 MB of 20 MB gives 25.
                        Progress(total > 0 ? done * 100.0 / total : 0);
                        Status("正在下载 WebView2 运行时 " + EnvCheck.FormatMb(done) + " / " + EnvCheck.FormatMb(total));
                    });
                    Status("正在安装 WebView2 运行时…");
                    if (!EnvCheck.InstallWebView2(cache, msg => Status(msg, true)))
                        throw new InvalidOperationException("WebView2 运行时安装失败，请重启电脑后重试");
                    string wv = EnvCheck.WebView2Version();
                    Ui(() => _wvText.Text = "WebView2 运行时：" + wv);
                }

                // 2. The design program must be closed while its add-on files are replaced
                if (versions.Count > 0 && EnvCheck.CorelRunning() && !CloseCorel()) return;

                // 3. Install root; when it cannot be written, run a portable copy instead
                if (!Installer.CanWrite(root))
                {
                    // The portable copy replaces the whole install branch, so no add-on is
                    // installed and exe comes from EnsurePortableCopy.
                    SetupLog.Write("INSTALL root not writable " + root + ", portable copy");
                    Status("安装目录无法写入，正在准备便携版…");
                    exe = Installer.EnsurePortableCopy();
                    portable = true;
                }
                else
                {
                    Status("正在安装桌面版…");
                    Progress(0);
                    // Any running desktop app is closed first, before its files are replaced.
                    Installer.CloseDesktopApp(root);
                    // The desktop install fills the first half of the bar, so its 0–100 maps to
                    // 0–50.
                    exe = Installer.InstallDesktop(root, pct => Progress(pct * 0.5));
                    SetupLog.Write("INSTALL desktop ok " + exe);
                    Status(versions.Count > 0 ? "正在安装插件…" : "未检测到 CorelDRAW，跳过插件");
                    string runtimeDir;
                    // The add-on fills 50–100. Three of four steps gives 50 + 37.5 = 87.5, and a
                    // total of zero or less jumps straight to 100.
                    var targets = Installer.InstallAddon(root, versions, out runtimeDir,
                        (done, total) => Progress(50 + (total <= 0 ? 50 : done * 50.0 / total)));
                    SetupLog.Write("INSTALL addon ok runtime=" + runtimeDir + " targets=" + targets.Count);
                }
                // The bar also reaches 100 on the portable path, which reports no progress of its
                // own.
                Progress(100);

                // 4. Start the desktop app
                try { Installer.Launch(exe); }
                catch (Exception ex) { SetupLog.Write("LAUNCH fail " + exe + " " + ex.Message); }

                // A failed launch is only logged, and the install still ends as done.
                SetupLog.Write("INSTALL DONE portable=" + portable);
                Ui(() =>
                {
                    // _busy is cleared before Close, so in AutoMode the Closing handler does not
                    // cancel the close.
                    _busy = false;
                    _done = true;
                    _status.Text = portable ? "已启动便携版（插件未安装）" : "安装完成";
                    _status.Foreground = Brushes.SeaGreen;
                    _installButton.Content = "完成";
                    _installButton.IsEnabled = true;
                    if (SetupApp.AutoMode) Close();
                });
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while only its message is shown in the
                // window.
                SetupLog.Write("INSTALL FAIL " + ex);
                Fail(ex.Message);
            }
        }

        // Returns false (after showing why) when the design program is still running.
        bool CloseCorel()
        {
            // In AutoMode the program is closed without asking, with a 15 s wait. When CloseCorel
            // returns false, Fail has already reset the window and RunInstall just returns.
            if (SetupApp.AutoMode)
            {
                Status("正在关闭 CorelDRAW…");
                if (EnvCheck.CloseCorel(15000)) return true;
                Fail("无法关闭 CorelDRAW，请手动关闭后点「重试」");
                return false;
            }
            bool ok = false;
            // The message box must run on the UI thread. Ui waits for it, so ok is set before the
            // next line reads it.
            Ui(() => ok = MessageBox.Show(this, "CorelDRAW 正在运行，安装插件需要先关闭它。\n请先保存文件，点「确定」关闭 CorelDRAW。",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK);
            if (!ok)
            {
                Fail("请关闭 CorelDRAW 后点「重试」");
                return false;
            }
            Status("正在关闭 CorelDRAW…");
            // A normal close request is tried first with a 20 s wait. Only after that does the
            // user get the choice to force a close, which waits 3 s.
            if (EnvCheck.RequestCloseCorel(20000)) return true;
            bool force = false;
            Ui(() => force = MessageBox.Show(this, "CorelDRAW 仍未退出（可能在等待保存）。\n是否强制关闭？未保存的内容将丢失。",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
            if (force && EnvCheck.CloseCorel(3000)) return true;
            // Also reached when the user declines to force the close.
            Fail("CorelDRAW 仍在运行，请关闭后点「重试」");
            return false;
        }

        void Fail(string message)
        {
            // Fail re-enables both buttons and labels the main one 重试, which calls StartInstall
            // again. The check results and any picked program are kept, and _done stays false.
            Ui(() =>
            {
                _busy = false;
                _status.Text = message;
                _status.Foreground = Brushes.Firebrick;
                _installButton.Content = "重试";
                _installButton.IsEnabled = true;
                _pickButton.IsEnabled = true;
            });
        }
    }
}
