// Replacement of the maker's TuningLibrary (not to be had): a download with its progress.
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Windows.Media;

namespace TuningLibrary.BL.SharedControls.Download
{
    /// <summary>
    /// Downloads the URL into the folder given (the program's folder when null); a zip is unpacked
    /// there, replacing files of the same name. DialogResult is true when the file arrived (and was
    /// unpacked), false on an error or when cancelled.
    /// </summary>
    public partial class DownloadDialog : Window
    {
        readonly WebClient client = new WebClient();

        public DownloadDialog(string url, string fileName, string folder, string title, Brush progressBrush)
        {
            InitializeComponent();
            Title = title;
            downloadProgressBar.Foreground = progressBrush;
            string path = Path.Combine(folder ?? AppDomain.CurrentDomain.BaseDirectory, fileName);
            client.DownloadProgressChanged += (sender, e) => downloadProgressBar.Value = e.ProgressPercentage;
            client.DownloadFileCompleted += (sender, e) => Completed(e, path);
            Closing += (sender, e) => client.CancelAsync();
            Loaded += (sender, e) => client.DownloadFileAsync(new Uri(url), path);
        }

        void Completed(AsyncCompletedEventArgs e, string path)
        {
            bool arrived = e.Error == null && !e.Cancelled;
            if (!arrived)
            {
                if (File.Exists(path)) File.Delete(path);
                if (e.Error != null) MessageBox.Show(this, "The download failed: " + e.Error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Unpack(path);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "The download could not be unpacked: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    arrived = false;
                }
            }
            if (IsVisible) DialogResult = arrived;
        }

        static void Unpack(string zipPath)
        {
            string folder = Path.GetDirectoryName(zipPath);
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name != "") entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
