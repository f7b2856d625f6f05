/*
 * Shows a fixed-width card window beside the AI panel window, reporting a generation request as it
 * runs: first a spinner with a live seconds counter, then either a thumbnail with a delete button
 * or a failure message. Every public entry point goes through OnUi, which runs on the dispatcher
 * given to Init; until Init is called every call does nothing. State is held in static fields:
 * _busy marks a running request, _t0 its start time and _dismissed a card the user closed with ×.
 * The done and error calls use these fields to decide whether a late result may still appear.
 * While the card is visible, a 400 ms timer repositions it and refreshes the counter, and it stops
 * once the card is hidden.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenteLor
{
    /// <summary>
    /// AI 生成结果卡片（独立 WPF 小窗）。
    /// 生成中显示"生成中…+已等秒数"，完成后按图片路径显示缩略图 + 删除按钮；
    /// 失败显示失败文案。位置跟随面板窗口（纯 WPF，UI 线程调度）。
    /// </summary>
    public static class AiResultCard
    {
        private const double CardW = 212.0;
        /// <summary>
        /// Right-hand transparent margin left for the shadow; PlaceNearMain uses it so the card's
        /// visible edge lines up against the panel.
        /// </summary>
        private const double ShadowRight = 12.0;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        private static Dispatcher _ui;
        private static Window _card;
        private static StackPanel _body;
        private static TextBlock _waited;
        private static DispatcherTimer _tick;
        private static DateTime _t0;
        private static bool _busy;
        /// <summary>
        /// Set only by the × button and cleared by ShowBusy and Hide, so a request the user closed
        /// stays closed even after its result arrives.
        /// </summary>
        private static bool _dismissed;

        public static Action DeleteRequested;

        public static bool IsOpen { get { return _card != null && _card.IsVisible; } }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int n);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr h, int n, int v);

        public static void Init(Dispatcher ui) { _ui = ui; }

        private static void OnUi(Action act)
        {
            if (_ui == null) { return; }
            // Runs the action at once when called from the dispatcher thread; from any other
            // thread it queues the action and returns before it runs.
            if (_ui.CheckAccess()) { act(); } else { _ui.BeginInvoke(act); }
        }

        public static void ShowBusy()
        {
            OnUi(delegate
            {
                // A new request undoes an earlier ×, and its counter starts from this moment.
                _dismissed = false;
                _busy = true;
                _t0 = DateTime.UtcNow;
                EnsureCard();
                BuildBusy();
                Show();
            });
        }

        public static void ShowDone(string pngPath)
        {
            OnUi(delegate
            {
                // _busy is cleared before any early return, so an ignored result still ends the
                // busy state. For example, after × during generation, _dismissed is true and the
                // result is dropped; if the card was hidden by Hide, both wasBusy and IsOpen are
                // false and it is dropped as well. A result that arrives while the panel is hidden
                // or off is dropped and the waiting card is hidden with it.
                bool wasBusy = _busy;
                _busy = false;
                if (_dismissed) { return; }
                if (!wasBusy && !IsOpen) { return; }
                if (!PanelVisible()) { if (_card != null) { _card.Hide(); } return; }
                EnsureCard();
                BuildDone(pngPath);
                Show();
            });
        }

        public static void ShowError(string msg)
        {
            OnUi(delegate
            {
                bool wasBusy = _busy;
                _busy = false;
                if (_dismissed) { return; }
                if (!wasBusy && !IsOpen) { return; }
                if (!PanelVisible()) { if (_card != null) { _card.Hide(); } return; }
                EnsureCard();
                BuildError(msg);
                Show();
            });
        }

        public static void Hide()
        {
            OnUi(delegate
            {
                // Resets both flags, so a result that arrives after Hide finds the card neither
                // busy nor open and is dropped.
                _busy = false;
                _dismissed = false;
                if (_card != null && _card.IsVisible) { _card.Hide(); }
            });
        }

        /// <summary>只有面板窗口可见且处于活动状态时才允许结果卡出现。</summary>
        private static bool PanelVisible()
        {
            Window panel = AiFloat.PanelWindow;
            if (panel == null || !panel.IsVisible) { return false; }
            if (!AiFloat.IsActive) { return false; }
            return true;
        }

        private static void Show()
        {
            if (_card == null) { return; }
            // Even with content already built, the card never appears while the panel is hidden or
            // inactive.
            if (!PanelVisible()) { return; }
            // Placed before Show so the window never flashes at its off-screen start position.
            PlaceNearMain();
            if (!_card.IsVisible)
            {
                try { _card.Show(); }
                catch (Exception ex) { Log.W("aicard show: " + ex.Message); }
            }
            if (_tick == null)
            {
                // Created lazily once and bound to the stored dispatcher at Background priority;
                // later calls only restart it.
                _tick = new DispatcherTimer(DispatcherPriority.Background, _ui);
                _tick.Interval = TimeSpan.FromMilliseconds(400);
                _tick.Tick += delegate { TickAll(); };
            }
            _tick.Start();
            // Called once now so the position and text are right on the first frame instead of 400
            // ms later.
            TickAll();
        }

        private static void TickAll()
        {
            // The timer stops itself here once the card is hidden by any route, so nothing needs
            // to stop it when the card is closed.
            if (_card == null || !_card.IsVisible)
            {
                if (_tick != null) { _tick.Stop(); }
                return;
            }
            PlaceNearMain();
            if (_busy && _waited != null)
            {
                double sec = (DateTime.UtcNow - _t0).TotalSeconds;
                // A negative span, which can come from a clock change, or one over an hour shows
                // as 0. Otherwise it is rounded: 37.6 s shows "已等 38s".
                if (sec < 0 || sec > 3600) { sec = 0; }
                _waited.Text = "约 30~60 秒 · 已等 " + (int)Math.Round(sec) + "s";
            }
        }

        // 放在面板窗口右侧，放不下则放左侧，并保持在屏幕内。
        private static void PlaceNearMain()
        {
            Window panel = AiFloat.PanelWindow;
            if (_card == null || panel == null || !panel.IsVisible) { return; }
            // The first choice is the panel's right edge, aligned with its top.
            double x = panel.Left + panel.Width;
            double y = panel.Top;
            double vL, vT, vR, vB;
            // Uses the viewport AiFloat reports when it returns true, otherwise the whole virtual
            // screen.
            if (!AiFloat.Viewport(out vL, out vT, out vR, out vB))
            {
                vL = SystemParameters.VirtualScreenLeft;
                vT = SystemParameters.VirtualScreenTop;
                vR = vL + SystemParameters.VirtualScreenWidth;
                vB = vT + SystemParameters.VirtualScreenHeight;
            }
            // 主按钮右侧不够放就放左侧。卡片本身会包含半边阴影，需把阴影也放进
            // 安全区数学里，否则会出现“明明显示在右边，却算成左侧”的错位。
            if (x + CardW > vR - 6)
            {
                // Flips to the left side, overlapping the panel by the shadow margin. Example:
                // panel Left 1700, Width 200, viewport right 1920 gives x 1900; 1900 + 212 exceeds
                // 1914, so x becomes 1700 − 212 + 12 = 1500.
                x = panel.Left - CardW + ShadowRight;
            }
            // Math.Max keeps the upper bound at least as large as the lower one, so on a viewport
            // narrower than the card it pins to the left margin.
            x = Clamp(x, vL + 6, Math.Max(vL + 6, vR - CardW - 6));
            // Before the first layout ActualHeight is 0, so 220 is used as an estimate of the card
            // height.
            double h = _card.ActualHeight > 0 ? _card.ActualHeight : 220;
            y = Clamp(y, vT + 6, Math.Max(vT + 6, vB - h - 6));
            // Rounded to whole units to keep the card's edges crisp.
            _card.Left = Math.Round(x);
            _card.Top = Math.Round(y);
        }

        /// <summary>
        /// Checks the lower bound first, so if lo exceeds hi the result is lo.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) { return lo; }
            if (v > hi) { return hi; }
            return v;
        }

        // --------------------------------------------------------------- 构建

        private static void EnsureCard()
        {
            if (_card != null) { return; }
            Window card = new Window();
            card.Title = "AI 生成";
            card.WindowStyle = WindowStyle.None;
            card.ResizeMode = ResizeMode.NoResize;
            card.ShowInTaskbar = false;
            card.Topmost = false;        // 不抢压主窗口
            card.ShowActivated = false;  // 浮出不抢焦点
            card.AllowsTransparency = true;
            card.Background = Brushes.Transparent;
            // Width stays fixed at CardW while the height follows whatever body is currently
            // built.
            card.SizeToContent = SizeToContent.Height;
            card.Width = CardW;
            card.WindowStartupLocation = WindowStartupLocation.Manual;
            card.Left = -20000;
            card.Top = -20000;
            card.SourceInitialized += delegate
            {
                try
                {
                    IntPtr h = new WindowInteropHelper(card).Handle;
                    int ex = GetWindowLong(h, GWL_EXSTYLE);
                    SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                }
                catch { }
            };

            Border shell = new Border();
            // The transparent right and bottom margins leave room inside the window for the
            // shell's drop shadow to draw.
            shell.Margin = new Thickness(0, 0, ShadowRight, 18);
            shell.Background = Brushes.White;
            shell.CornerRadius = new CornerRadius(ShadowRight);
            shell.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Direction = 45, Opacity = 0.20, Color = Colors.Black };

            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(ShadowRight, 10, ShadowRight, ShadowRight);

            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock title = new TextBlock();
            title.Text = "AI 生成";
            title.FontSize = 12.5;
            title.FontWeight = FontWeights.SemiBold;
            title.Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x28));
            title.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(title);

            Border close = new Border();
            close.Width = 22; close.Height = 22;
            close.Background = Brushes.Transparent; close.Cursor = Cursors.Hand;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            TextBlock closeIcon = new TextBlock();
            closeIcon.Text = "×";
            closeIcon.FontSize = 16;
            closeIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6));
            closeIcon.HorizontalAlignment = HorizontalAlignment.Center;
            closeIcon.VerticalAlignment = VerticalAlignment.Center;
            close.Child = closeIcon;
            close.MouseEnter += delegate { closeIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x51, 0x56, 0x5C)); };
            close.MouseLeave += delegate { closeIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6)); };
            // Closing with × marks the request dismissed, so a result that arrives later will not
            // reopen the card.
            close.MouseLeftButtonUp += delegate
            {
                _dismissed = true; _busy = false;
                if (_tick != null) { _tick.Stop(); }
                if (_card != null) { _card.Hide(); }
            };
            Grid.SetColumn(close, 1);
            head.Children.Add(close);

            _body = new StackPanel();
            _body.Margin = new Thickness(0, 8, 0, 0);

            panel.Children.Add(head);
            panel.Children.Add(_body);
            shell.Child = panel;
            card.Content = shell;

            try
            {
                // The owner is fixed only at first build: the panel when it is visible, otherwise
                // the process main window.
                Window ownerPanel = AiFloat.PanelWindow;
                if (ownerPanel == null || !ownerPanel.IsVisible)
                {
                    IntPtr owner = Process.GetCurrentProcess().MainWindowHandle;
                    if (owner != IntPtr.Zero) { new WindowInteropHelper(card).Owner = owner; }
                }
                else
                {
                    IntPtr owner = new WindowInteropHelper(ownerPanel).Handle;
                    if (owner != IntPtr.Zero) { new WindowInteropHelper(card).Owner = owner; }
                }
            }
            catch (Exception ex) { Log.W("aicard owner: " + ex.Message); }

            _card = card;
        }

        private static void ClearBody()
        {
            _body.Children.Clear();
            // Dropping the reference stops TickAll from writing into a counter that is no longer
            // displayed.
            _waited = null;
        }

        private static void BuildBusy()
        {
            ClearBody();
            StackPanel s = new StackPanel();
            s.HorizontalAlignment = HorizontalAlignment.Center;

            Grid spin = new Grid();
            spin.Width = 44; spin.Height = 44;
            spin.HorizontalAlignment = HorizontalAlignment.Center;
            System.Windows.Shapes.Path arc = new System.Windows.Shapes.Path();
            PathGeometry pg = new PathGeometry();
            PathFigure pf = new PathFigure();
            pf.StartPoint = new Point(22, 4);
            // A large clockwise arc of radius 18 from the top point (22,4) to the left point
            // (4,22), centred at (22,22), draws three quarters of a circle; the rotation below
            // spins it once every 0.9 s.
            pf.Segments.Add(new ArcSegment(new Point(4, 22), new Size(18, 18), 0, true, SweepDirection.Clockwise, true));
            pg.Figures.Add(pf);
            arc.Data = pg; arc.Width = 44; arc.Height = 44;
            arc.Stretch = Stretch.None;
            arc.Stroke = new SolidColorBrush(Color.FromRgb(0x05, 0xA9, 0x57));
            arc.StrokeThickness = 3.5;
            arc.StrokeStartLineCap = PenLineCap.Round;
            arc.StrokeEndLineCap = PenLineCap.Round;
            RotateTransform rot = new RotateTransform(0);
            arc.RenderTransform = rot;
            arc.RenderTransformOrigin = new Point(0.5, 0.5);
            DoubleAnimation spinAni = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9));
            spinAni.RepeatBehavior = RepeatBehavior.Forever;
            rot.BeginAnimation(RotateTransform.AngleProperty, spinAni);
            spin.Children.Add(arc);
            s.Children.Add(spin);

            TextBlock t1 = new TextBlock();
            t1.Text = "生成中…";
            t1.FontSize = 13;
            t1.Foreground = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x36));
            t1.HorizontalAlignment = HorizontalAlignment.Center;
            t1.Margin = new Thickness(0, 10, 0, 0);
            s.Children.Add(t1);

            TextBlock t2 = new TextBlock();
            t2.Text = "约 30~60 秒 · 已等 0s";
            t2.FontSize = 11;
            t2.Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6));
            t2.HorizontalAlignment = HorizontalAlignment.Center;
            t2.Margin = new Thickness(0, 4, 0, 7);
            s.Children.Add(t2);
            // Registered so TickAll can replace this starting text with the elapsed time.
            _waited = t2;
            _body.Children.Add(s);
        }

        private static void BuildDone(string pngPath)
        {
            ClearBody();
            Border frame = new Border();
            frame.Height = 150;
            frame.Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF6, 0xF7));
            frame.CornerRadius = new CornerRadius(8);
            frame.ClipToBounds = true;
            Image img = new Image();
            img.Stretch = Stretch.Uniform;
            img.Margin = new Thickness(2);
            // A file that fails to load is logged and leaves an empty grey frame; the delete
            // button is still added.
            try { img.Source = LoadBitmap(pngPath); }
            catch (Exception ex) { Log.W("aicard img: " + ex.Message); }
            frame.Child = img;
            _body.Children.Add(frame);

            Border del = MakeButton("删除图片",
                new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)),
                new SolidColorBrush(Color.FromRgb(0xF1, 0xC6, 0xC8)),
                delegate
                {
                    // Hides and stops the timer but does not set _dismissed, so a later result can
                    // still show while the card is busy.
                    _busy = false;
                    if (_tick != null) { _tick.Stop(); }
                    if (_card != null) { _card.Hide(); }
                    Action fire = DeleteRequested;
                    if (fire != null)
                    {
                        try { fire(); }
                        catch (Exception ex) { Log.W("aicard delete: " + ex.Message); }
                    }
                });
            del.Margin = new Thickness(0, 10, 0, 2);
            _body.Children.Add(del);
        }

        private static void BuildError(string msg)
        {
            ClearBody();
            TextBlock t1 = new TextBlock();
            t1.Text = "生成失败";
            t1.FontSize = 13;
            t1.Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
            _body.Children.Add(t1);
            TextBlock t2 = new TextBlock();
            // A null or empty message falls back to a generic retry hint.
            t2.Text = string.IsNullOrEmpty(msg) ? "请稍后重试" : msg;
            t2.FontSize = 11;
            t2.Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x90, 0x96));
            t2.TextWrapping = TextWrapping.Wrap;
            t2.Margin = new Thickness(0, 6, 0, 2);
            // Caps a long message at 90 units of height so the card cannot grow without limit.
            t2.MaxHeight = 90;
            _body.Children.Add(t2);
        }

        private static Border MakeButton(string text, Brush fg, Brush border, Action onClick)
        {
            TextBlock t = new TextBlock();
            t.Text = text;
            // Reuses the ShadowRight value, so the label is drawn at size 12.
            t.FontSize = ShadowRight;
            t.Foreground = fg;
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.VerticalAlignment = VerticalAlignment.Center;
            Border b = new Border();
            b.Height = 34;
            b.CornerRadius = new CornerRadius(9);
            b.BorderThickness = new Thickness(1);
            b.BorderBrush = border;
            b.Background = Brushes.White;
            b.Cursor = Cursors.Hand;
            b.Child = t;
            b.MouseEnter += delegate { b.Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFB)); };
            b.MouseLeave += delegate { b.Background = Brushes.White; };
            b.MouseLeftButtonUp += delegate { onClick(); };
            return b;
        }

        private static BitmapImage LoadBitmap(string png)
        {
            byte[] bytes = null;
            // ReadWrite sharing lets the file be read while another handle still holds it open for
            // writing; a missing file throws to the caller.
            using (FileStream fs = new FileStream(png, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bytes = new byte[fs.Length];
                int off = 0;
                while (off < bytes.Length)
                {
                    int n = fs.Read(bytes, off, bytes.Length - off);
                    // Stops at end of stream, so if the file shrinks mid-read the rest of the
                    // buffer stays zero.
                    if (n <= 0) { break; }
                    off += n;
                }
            }
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes everything during EndInit, so the memory stream is not needed
            // afterwards and the file is never locked.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(bytes);
            bi.EndInit();
            // Freezing makes the bitmap immutable so it can be used from any thread; if it fails,
            // the unfrozen image is still returned.
            try { bi.Freeze(); } catch (Exception ex) { Log.W("aicard freeze: " + ex.Message); }
            return bi;
        }
    }
}
