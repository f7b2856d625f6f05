/*
 * Declares a user control that sets itself to zero size and collapsed, so it shows nothing; the
 * app argument is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace RenteLor
{
    public sealed class AiToggleButton : UserControl
    {
        // 占位控件：零尺寸且折叠，不显示任何内容。
        public AiToggleButton() : this(null) { }

        public AiToggleButton(object app)
        {
            Width = 0;
            Height = 0;
            Visibility = Visibility.Collapsed;
        }
    }
}
