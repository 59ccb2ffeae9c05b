// Replacement of the maker's TuningLibrary (not to be had): the upload/download choice.
using System;
using System.Windows;
using System.Windows.Controls;

namespace TuningLibrary.BL.SharedControls.UploadDownload
{
    /// <summary>
    /// One button per callback given (none for a null one); a button closes the dialog and runs its
    /// callback. The library's texts are English only, whatever the language.
    /// </summary>
    public partial class UploadDownload : Window
    {
        public UploadDownload(Action<bool, bool> uploadToPC, Action downloadToDevice, Action closeConnection, Action clone, Action saveGraphsOnly,
                              Action saveMapToFile, Action reconnect, bool read250, string language, bool mapChanged, bool allowClone,
                              bool readCommandOk, bool writeCommandOk, bool cloneCommandOk)
        {
            InitializeComponent();
            AddButton("Upload to PC", uploadToPC == null ? null : new Action(() => uploadToPC(read250, mapChanged)), readCommandOk);
            AddButton("Download to device", downloadToDevice, writeCommandOk);
            AddButton("Close connection", closeConnection, true);
            AddButton("Clone to device", clone, cloneCommandOk && allowClone);
            AddButton("Save graphs only", saveGraphsOnly, writeCommandOk);
            AddButton("Save map to file", saveMapToFile, true);
            AddButton("Reconnect", reconnect, true);
        }

        void AddButton(string text, Action callback, bool enabled)
        {
            if (callback == null) return;
            var button = new Button { Content = text, IsEnabled = enabled, Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (sender, e) =>
            {
                Close();
                callback();
            };
            buttonPanel.Children.Add(button);
        }
    }
}
