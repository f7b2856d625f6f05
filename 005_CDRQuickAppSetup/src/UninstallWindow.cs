/*
 * Builds the uninstall window in code and looks up the installed folder and add-on versions on a
 * background thread, enabling the button only once that lookup is back. Pressing the button passes
 * that info to Installer.Uninstall on another background thread. Its Report callback moves each
 * step's progress onto the UI thread through Dispatcher.Invoke and updates one row of a four-row
 * grid. _busy blocks a second start and blocks closing while the worker runs. _done turns the
 * button into a close button, and closing after a success runs the self-delete, while a thrown
 * exception shows its message and offers a retry.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CDRQuickApp.Setup
{
    /// <summary>
    /// Uninstaller (/uninstall), built in code. Shows what GetUninstallInfo found, runs
    /// Installer.Uninstall on a worker thread with one row per reported step, offers a retry when
    /// it throws, and once done lets the per-user uninstaller copy delete itself on close.
    /// </summary>
    public class UninstallWindow : Window
    {
        /// <summary>
        /// Indexes 0 to 3 match the step numbers that Report receives, and the row arrays and the
        /// grid loop below all assume exactly four entries.
        /// </summary>
        static readonly string[] StepNames = { "关闭桌面版", "移除插件", "删除安装目录", "清理快捷方式与注册表" };

        readonly TextBlock _infoText = new TextBlock { Margin = new Thickness(0, 12, 0, 6), TextWrapping = TextWrapping.Wrap };
        readonly TextBlock[] _stepState = new TextBlock[4];
        readonly TextBlock[] _stepText = new TextBlock[4];
        readonly TextBlock _status = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Starts disabled so nothing can be started before LoadInfo has filled _info.
        /// </summary>
        readonly Button _button = new Button { Content = "卸载", Width = 120, Height = 32, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };

        /// <summary>
        /// Set only on the UI thread by LoadInfo, and null until the lookup finishes.
        /// </summary>
        Installer.UninstallInfo _info;
        /// <summary>
        /// True from StartUninstall until the worker's result is posted back, and it guards both
        /// re-entry and window closing.
        /// </summary>
        bool _busy;
        bool _done;

        public UninstallWindow()
        {
            Title = "卸载 " + SetupApp.ProductName;
            Width = 500;
            Height = 380;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(28, 22, 28, 22) };
            panel.Children.Add(new TextBlock { Text = "卸载 " + SetupApp.ProductName, FontSize = 22, FontWeight = FontWeights.Bold });
            panel.Children.Add(_infoText);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Each row puts the step name in a column 150 wide, its state in a column 60 wide, and
            // the latest message in the remaining width, cut off with an ellipsis.
            for (int i = 0; i < 4; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var name = new TextBlock { Text = (i + 1) + ". " + StepNames[i], Margin = new Thickness(0, 4, 0, 4) };
                _stepState[i] = new TextBlock { Text = "等待", Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 4) };
                _stepText[i] = new TextBlock { Foreground = Brushes.DimGray, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 4) };
                Grid.SetRow(name, i);
                Grid.SetRow(_stepState[i], i);
                Grid.SetColumn(_stepState[i], 1);
                Grid.SetRow(_stepText[i], i);
                Grid.SetColumn(_stepText[i], 2);
                grid.Children.Add(name);
                grid.Children.Add(_stepState[i]);
                grid.Children.Add(_stepText[i]);
            }
            panel.Children.Add(grid);
            panel.Children.Add(_status);
            panel.Children.Add(_button);
            Content = panel;

            _button.Click += (s, e) =>
            {
                // After a success the same button closes the window; on the first press or a retry
                // it starts the uninstall.
                if (_done) { Close(); return; }
                StartUninstall();
            };
            Loaded += (s, e) => LoadInfo();
            // Refuses every close request, including the title-bar button, while an uninstall is
            // running.
            Closing += (s, e) => { if (_busy) e.Cancel = true; };
            Closed += (s, e) =>
            {
                // The uninstaller copy removes itself only after a finished uninstall.
                if (_done) Installer.SelfDeleteRunningCopy();
            };
        }

        void LoadInfo()
        {
            _infoText.Text = "正在查找安装信息…";
            // Runs off the UI thread so the lookup does not freeze the window, and IsBackground
            // lets the process exit without waiting for it.
            new Thread(() =>
            {
                var info = Installer.GetUninstallInfo();
                // Root may be null or empty and is shown as not found, but Addons is read without
                // a null check here and below.
                SetupLog.Write("UNINSTALL info root=" + (info.Root ?? "") + " addons=" + info.Addons.Count);
                // WPF elements may only be changed on their own thread, so the result is applied
                // through the dispatcher.
                Dispatcher.Invoke(new Action(() =>
                {
                    _info = info;
                    _infoText.Text = "安装目录：" + (string.IsNullOrEmpty(info.Root) ? "未找到" : info.Root) +
                                     "\n插件：" + (info.Addons.Count > 0 ? info.Addons.Count + " 个版本" : "未安装");
                    _button.IsEnabled = true;
                }));
            }) { IsBackground = true }.Start();
        }

        void StartUninstall()
        {
            // Re-entry guard, so a second start cannot begin while one is running.
            if (_busy) return;
            _busy = true;
            _button.IsEnabled = false;
            _status.Text = "";
            // Takes a copy on the UI thread so the worker does not read the field while it runs.
            var info = _info;
            new Thread(() =>
            {
                try
                {
                    // Report is called on this worker thread for each step, while the uninstall is
                    // still running.
                    Installer.Uninstall(info, Report);
                    SetupLog.Write("UNINSTALL DONE");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Clearing _busy lets the Closing handler accept the close, and _done
                        // makes Closed run the self-delete.
                        _busy = false;
                        _done = true;
                        _status.Text = SetupApp.ProductName + " 已卸载";
                        _status.Foreground = Brushes.SeaGreen;
                        _button.Content = "完成";
                        _button.IsEnabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    SetupLog.Write("UNINSTALL FAIL " + ex);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // _done stays false, so the next press retries with the same info and
                        // closing the window does not self-delete.
                        _busy = false;
                        _status.Text = ex.Message;
                        _status.Foreground = Brushes.Firebrick;
                        _button.Content = "重试";
                        _button.IsEnabled = true;
                    }));
                }
            }) { IsBackground = true }.Start();
        }

        // Installer.Uninstall reports (step 0-3, "run"/"ok", percent, message).
        void Report(int step, string state, int pct, string message)
        {
            // Invoke blocks the worker until each row is updated, so the updates show in the order
            // they were reported.
            Dispatcher.Invoke(new Action(() =>
            {
                // Every state other than "ok" is shown as in progress, and a step outside 0 to 3
                // throws on the array index.
                bool ok = state == "ok";
                _stepState[step].Text = ok ? "完成" : "进行中";
                _stepState[step].Foreground = ok ? Brushes.SeaGreen : Brushes.SteelBlue;
                _stepText[step].Text = message;
                _stepText[step].ToolTip = message;
            }));
        }
    }
}
