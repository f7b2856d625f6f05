/*
 * Provides a fixed-size WPF toolbar control that shows and flips the activation state held by
 * AiFloat, plus two native struct layouts for AiFloat. Construction attaches the app through
 * Startup, builds a title and a state label inside a non-focusable button, and wires clicks to
 * AiFloat.ToggleActive. While the control is loaded it listens to AiFloat.StateChanged and moves
 * each notification onto its own dispatcher before redrawing, so a state change made elsewhere
 * shows up here too.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPen = System.Windows.Media.Pen;
using MediaPoint = System.Windows.Point;
using MediaLineSegment = System.Windows.Media.LineSegment;
using MediaPointCollection = System.Windows.Media.PointCollection;
using MediaPath = System.Windows.Shapes.Path;
using MediaRectangle = System.Windows.Shapes.Rectangle;

namespace RenteLor
{
    public static partial class AiFloat
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, so the struct matches a native
        /// point of two ints (x, y) when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int x; public int y; }
        /// <summary>
        /// Same reason as POINT: four ints in left, top, right, bottom order, as a native rectangle
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int left, top, right, bottom; }
    }

    /// <summary>切换 CDR助手 激活状态的按钮，显示当前是否已激活。</summary>
    public sealed class AiToggleButton : UserControl
    {
        readonly Button _button;
        readonly TextBlock _stateText;

        /// <summary>
        /// The parameterless constructor lets the control be created without an app object; the
        /// design program creates the toolbar button at its start, before any docker opens, so app
        /// is handed to Startup.Attach (which may run more than once) and the toggle works at once.
        /// </summary>
        public AiToggleButton() : this(null) { }
        public AiToggleButton(object app)
        {
            // A failed attach is only logged, so the button is still built and shown.
            try { Startup.Attach(app); }
            catch (Exception ex) { Log.W("ai toggle button attach: " + ex.Message); }
            Width = 94;
            Height = 48;

            _stateText = new TextBlock
            {
                Text = "未激活",
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(MediaColor.FromRgb(0x70, 0x76, 0x80))
            };
            var titleText = new TextBlock
            {
                Text = "CDR助手",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(MediaColor.FromRgb(0x2F, 0x33, 0x38))
            };
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 3, 6, 3) };
            content.Children.Add(titleText);
            content.Children.Add(_stateText);

            _button = new Button
            {
                Content = content,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Focusable = false
            };
            // ToggleActive's returned bool is rendered at once as the state, without waiting for
            // StateChanged to fire.
            _button.Click += (_, __) =>
            {
                try { Render(AiFloat.ToggleActive()); }
                catch (Exception ex) { Log.W("ai toggle button: " + ex.Message); }
            };
            Content = _button;
            // The control renders the current state on each load, so a change made while it was
            // unloaded is not missed.
            Loaded += (_, __) =>
            {
                Render(AiFloat.IsActive);
                AiFloat.StateChanged += OnStateChanged;
            };
            Unloaded += (_, __) =>
            {
                // Unsubscribing matters because a static event would otherwise keep this control
                // alive after it leaves the tree; Loaded and Unloaded can repeat, and they keep
                // the subscription paired.
                AiFloat.StateChanged -= OnStateChanged;
            };
        }

        void OnStateChanged(bool active)
        {
            // StateChanged may be raised on any thread, but WPF elements may only be touched on
            // their dispatcher thread, so off-thread calls are posted asynchronously.
            if (Dispatcher.CheckAccess())
                Render(active);
            else
                Dispatcher.BeginInvoke(new Action(() => Render(active)));
        }

        /// <summary>
        /// Text, label colour, background, border and tooltip switch together between two fixed
        /// palettes, and new brushes are created on every call.
        /// </summary>
        void Render(bool active)
        {
            _stateText.Text = active ? "已激活" : "未激活";
            _stateText.Foreground = new SolidColorBrush(active ? MediaColor.FromRgb(0xF5, 0x5E, 0x14) : MediaColor.FromRgb(0x70, 0x76, 0x80));
            _button.Background = new SolidColorBrush(active ? MediaColor.FromRgb(0xFF, 0xF6, 0xEF) : MediaColor.FromRgb(0xF2, 0xF3, 0xF5));
            _button.BorderBrush = new SolidColorBrush(active ? MediaColor.FromRgb(0xFF, 0xD1, 0xB3) : MediaColor.FromRgb(0xD7, 0xDA, 0xDF));
            _button.ToolTip = active
                ? "CDR助手已激活：点击画布对象打开，点击此处取消"
                : "CDR助手未激活：点击此处启用对象自动识别";
        }
    }
}
