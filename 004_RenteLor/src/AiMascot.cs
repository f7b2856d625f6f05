/*
 * Runs a small borderless WPF window holding the "AI助手" badge, which the caller places, resizes
 * and shows through ShowAt and removes through Hide. EnsureWindow builds the window once, on first
 * use, and keeps it in static fields, so every later call reuses the same window, root border and
 * scale transform. The visuals are drawn once at 96 by 96 and a Viewbox scales them to the current
 * size. Hovering grows and shrinks the badge from its current scale. A left click hides the badge
 * first and then calls the Clicked handler.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace RenteLor
{
    /// <summary>
    /// "AI助手"招牌卡片（独立 WPF 小窗）。
    ///
    /// 行为：
    ///   - 展示"AI助手"标签，渐变文字 + 轻描边胶囊，像一张招牌
    ///   - 悬停轻微放大，离开恢复
    ///   - 点击 → 触发 Clicked 事件
    ///   - 尺寸限制在 MinSize/MaxSize 之间
    /// </summary>
    public static class AiMascot
    {
        /// <summary>
        /// ShowAt clamps every requested size to this range, for example 120 becomes 96 and 20
        /// becomes 30.
        /// </summary>
        public const double MinSize = 30.0;
        public const double MaxSize = 96.0;
        public const double FixedSize = 44.0;
        private const double DefaultSize = 44.0;

        /// <summary>
        /// Null until the first ShowAt; IsShown and Hide treat null as not shown.
        /// </summary>
        private static Window _win;
        private static Border _root;          // 根容器（整块可点击）
        private static ScaleTransform _scale;
        /// <summary>
        /// Current side length, shared by the window and the root border so both stay square and
        /// the same size.
        /// </summary>
        private static double _size = DefaultSize;

        public static double Size { get { return _size; } }
        public static bool IsShown { get { return _win != null && _win.IsVisible; } }

        /// <summary>用户点击招牌时触发</summary>
        public static Action Clicked;

        // ----------------------------------------------------------------- 构建

        private static SolidColorBrush HexBrush(string hex)
        {
            // ColorConverter throws on a string it cannot parse, so only well-formed colour
            // strings may be passed.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>构建招牌文字本身（绿→蓝渐变"AI助手"）。</summary>
        private static FrameworkElement BuildLabel()
        {
            // Fixed at MaxSize so the Viewbox always scales the same 96 by 96 layout uniformly; at
            // the default size of 44 everything is drawn at about 0.46 scale.
            Grid host = new Grid();
            host.Width = MaxSize;
            host.Height = MaxSize;
            host.Background = Brushes.Transparent;

            // 白色轻微悬浮卡片，文字居中其上。
            DropShadowEffect pillShadow = new DropShadowEffect();
            pillShadow.BlurRadius = 9.0;
            pillShadow.ShadowDepth = 1.6;
            pillShadow.Direction = 270.0;
            pillShadow.Opacity = 0.28;
            pillShadow.Color = Color.FromRgb(0x64, 0x74, 0x8B);

            Border pill = new Border();
            pill.Width = 94;
            pill.Height = 56;
            // A radius of half the 56 height turns both ends into full semicircles, which gives
            // the capsule shape.
            pill.CornerRadius = new CornerRadius(28);
            pill.Background = Brushes.White;
            pill.Effect = pillShadow;
            pill.HorizontalAlignment = HorizontalAlignment.Center;
            pill.VerticalAlignment = VerticalAlignment.Center;
            host.Children.Add(pill);

            // Added after the shadowed pill so the rim draws on top without taking on the shadow;
            // later Grid children paint above earlier ones.
            Border softRim = new Border();
            softRim.Width = 94;
            softRim.Height = 56;
            softRim.CornerRadius = new CornerRadius(28);
            softRim.BorderBrush = HexBrush("#E7EAF0");
            softRim.BorderThickness = new Thickness(1.6);
            softRim.HorizontalAlignment = HorizontalAlignment.Center;
            softRim.VerticalAlignment = VerticalAlignment.Center;
            host.Children.Add(softRim);

            LinearGradientBrush textBrush = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString("#11B981"),
                (Color)ColorConverter.ConvertFromString("#3F6BFF"),
                45.0);
            TextBlock txt = new TextBlock();
            txt.Text = "AI助手";
            txt.FontSize = 26;
            txt.FontWeight = FontWeights.Bold;
            txt.FontFamily = new FontFamily("Microsoft YaHei");
            txt.Foreground = textBrush;
            txt.HorizontalAlignment = HorizontalAlignment.Center;
            txt.VerticalAlignment = VerticalAlignment.Center;
            txt.Margin = new Thickness(0, 1, 0, 0);
            host.Children.Add(txt);

            return host;
        }

        private static void EnsureWindow()
        {
            if (_win != null)
            {
                return;
            }

            // Created before the event hooks below, because the hover handlers and PlayIn all
            // animate this one shared transform.
            _scale = new ScaleTransform(1, 1);

            _root = new Border();
            _root.Width = _size;
            _root.Height = _size;
            _root.Background = Brushes.Transparent;
            _root.Cursor = Cursors.Hand;
            _root.ToolTip = "打开 AI助手";
            // Scaling about the centre makes the hover growth and the entry animation expand
            // evenly in all directions.
            _root.RenderTransformOrigin = new Point(0.5, 0.5);
            _root.RenderTransform = _scale;

            Viewbox vb = new Viewbox();
            vb.Child = BuildLabel();
            _root.Child = vb;

            // 鼠标左键单击 → 触发 Clicked
            _root.MouseLeftButtonUp += new MouseButtonEventHandler(OnClick);
            // 悬停轻微放大动画
            _root.MouseEnter += (s, e) => AnimateScale(1.09, 90);
            // Both hover animations start from the current ScaleX, so leaving in the middle of the
            // grow animation shrinks smoothly from wherever it had reached.
            _root.MouseLeave += (s, e) => AnimateScale(1.0, 120);

            Window win = new Window();
            win.Title = "AI助手";
            win.WindowStyle = WindowStyle.None;
            win.ResizeMode = ResizeMode.NoResize;
            win.ShowInTaskbar = false;
            win.ShowActivated = false;          // 浮出不抢焦点
            win.Topmost = false;                // 不抢压主窗口
            win.AllowsTransparency = true;
            win.Background = Brushes.Transparent;
            win.Width = _size;
            win.Height = _size;
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            // Starts far off-screen; ShowAt moves it to the requested spot before it is first
            // shown.
            win.Left = -20000;
            win.Top = -20000;
            win.Content = _root;
            // The native handle exists only from SourceInitialized on, so the extended style is
            // changed here: the tool-window bit keeps it out of Alt+Tab and the no-activate bit
            // stops clicks from taking focus. Any failure is swallowed and the window keeps its
            // default style.
            win.SourceInitialized += (sender, e) =>
            {
                try
                {
                    IntPtr h = new WindowInteropHelper(win).Handle;
                    int ex = GetWindowLong(h, GWL_EXSTYLE);
                    SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                }
                catch
                {
                }
            };

            IntPtr owner = IntPtr.Zero;
            try
            {
                // Making the process main window the Win32 owner keeps the badge above that window
                // in z-order and hides it when that window is minimized; with no main window the
                // badge stays unowned.
                owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner != IntPtr.Zero)
                {
                    new WindowInteropHelper(win).Owner = owner;
                }
            }
            catch (Exception ex)
            {
                Log.W("mascot owner err: " + ex.Message);
            }

            _win = win;
        }

        // ----------------------------------------------------------------- 定位与显隐

        /// <summary>放置/更新招牌卡片位置与尺寸，未显示时显示并播放入场动画。</summary>
        public static void ShowAt(double left, double top, double size)
        {
            EnsureWindow();

            // Clamp first, then apply only changes larger than half a unit, so repeated calls with
            // the same values do not reassign size or position.
            size = Math.Max(MinSize, Math.Min(MaxSize, size));
            if (Math.Abs(size - _size) > 0.5)
            {
                _size = size;
                _root.Width = size;
                _root.Height = size;
                _win.Width = size;
                _win.Height = size;
            }
            if (Math.Abs(_win.Left - left) > 0.5 || Math.Abs(_win.Top - top) > 0.5)
            {
                _win.Left = left;
                _win.Top = top;
            }

            // The entry animation plays only on a hidden-to-shown transition; calls made while the
            // badge is already visible only move or resize it.
            if (!_win.IsVisible)
            {
                try
                {
                    _win.Show();
                    PlayIn();
                }
                catch (Exception ex)
                {
                    Log.W("mascot show: " + ex.Message);
                }
            }
        }

        public static void Hide()
        {
            if (_win != null && _win.IsVisible)
            {
                try { _win.Hide(); } catch { }
            }
        }

        // ----------------------------------------------------------------- 动画

        private static void PlayIn()
        {
            CubicEase ease = new CubicEase();
            ease.EasingMode = EasingMode.EaseOut;
            // Fades in over 140 ms while the scale grows from 0.72 to 1 over 160 ms, both easing
            // out.
            _root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease });
            AnimateScale(0.72, 1.0, 160, ease);
        }

        private static void AnimateScale(double to, int ms)
        {
            AnimateScale(_scale.ScaleX, to, ms, new CubicEase { EasingMode = EasingMode.EaseOut });
        }

        private static void AnimateScale(double from, double to, int ms, IEasingFunction ease)
        {
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
        }

        // ----------------------------------------------------------------- 交互

        private static void OnClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the click from bubbling to the window.
            e.Handled = true;
            Action fire = Clicked;
            // Hides before calling the handler, so a handler that calls ShowAt again shows the
            // badge with a fresh entry animation.
            Hide();
            if (fire != null)
            {
                try { fire(); }
                catch (Exception ex) { Log.W("mascot click: " + ex.Message); }
            }
        }

        #region Win32

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll", SetLastError = false)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = false)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        #endregion
    }
}
