/*
 * Lets the user enter a batch number and passes it, trimmed, with the dispatch flag unchanged, to
 * the callback. A blank entry only shows a warning and leaves the window open.
 */
using System;
using System.Windows;

namespace DeviceManager.WPF.Controls.Batch
{
    /// <summary>Asks for the session's batch number and hands it back with the dispatch flag it was given.</summary>
    public partial class Batch : Window
    {
        readonly Action<string, bool> setBatch;
        readonly bool dispatch;

        public Batch(Action<string, bool> setBatch, int customerCode, string batchNo, bool dispatch)
        {
            InitializeComponent();
            this.setBatch = setBatch;
            this.dispatch = dispatch;
            // A batch number of "0" counts as none, so the box starts empty.
            if (batchNo != "0") batchNoTextBox.Text = batchNo;
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string batchNo = batchNoTextBox.Text.Trim();
            if (batchNo == "")
            {
                MessageBox.Show(this, "Please enter a batch number.", "Batch number", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The window is closed before the callback runs.
            Close();
            setBatch(batchNo, dispatch);
        }
    }
}
