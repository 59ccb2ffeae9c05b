using System;
using System.Windows;

namespace DeviceManager.WPF.Controls.Confirmation
{
    /// <summary>
    /// Yes hides the window and runs the action given, so that a failed action can show the window
    /// again; No closes it.
    /// </summary>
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
            Hide();
            onYes();
        }

        void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
