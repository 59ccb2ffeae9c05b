using System;
using System.Windows;

namespace DeviceManager.WPF.Controls.Confirmation
{
    /// <summary>Yes runs the action given; No closes the window.</summary>
    public partial class Confirmation : Window
    {
        readonly Action onYes;

        public Confirmation(string caption, string message, Action onYes)
        {
            InitializeComponent();
            Title = caption;
            messageTextBlock.Text = message;
            this.onYes = onYes;
        }

        void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            onYes();
        }
    }
}
