/*
 * A window with no code beyond loading its XAML.
 */
using System.Windows;

namespace DeviceManager.WPF.Controls.ReleaseNotes
{
    public partial class ReleaseNotes : Window
    {
        public ReleaseNotes()
        {
            InitializeComponent();
        }
    }
}
