/*
 * Lets styles or bindings set the brush of the ring through a dependency property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DeviceManager.WPF.Controls.WaitAnimation
{
    /// <summary>A turning ring, shown while the window waits, in the colour AnimationFill.</summary>
    public partial class WaitAnimation : UserControl
    {
        /// <summary>
        /// When an instance sets no brush, it uses SteelBlue.
        /// </summary>
        public static readonly DependencyProperty AnimationFillProperty =
            DependencyProperty.Register("AnimationFill", typeof(Brush), typeof(WaitAnimation), new PropertyMetadata(Brushes.SteelBlue));

        public WaitAnimation()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF bindings and XAML read and write the registered property directly, bypassing this
        /// wrapper, so no extra logic belongs in it.
        /// </summary>
        public Brush AnimationFill
        {
            get { return (Brush)GetValue(AnimationFillProperty); }
            set { SetValue(AnimationFillProperty, value); }
        }
    }
}
