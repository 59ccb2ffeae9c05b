// Replacement of the maker's TuningLibrary (not to be had): the choice of a startup map on the portal.
using System;
using System.Collections.Generic;
using System.Windows;
using TuningLibrary.BL.Entities;
using TuningLibrary.BL.Methods;

namespace TuningLibrary.BL.SharedControls.StartupMapsSelection
{
    /// <summary>
    /// Lists the map files the portal serves under /StartupMaps/tuner/product type/release/; the one
    /// chosen is handed back with its URL and file name.
    /// </summary>
    public partial class StartupMapsSelection : Window
    {
        readonly string folderURL;
        readonly Action<string, string> selected;

        public StartupMapsSelection(string tunerName, string productType, string releaseVersion, Action<string, string> selected)
        {
            InitializeComponent();
            this.selected = selected;
            folderURL = new Entities.Branding.Branding((short)Enumerations.Tuner.DeviceManager).PortalURL + "/StartupMaps/" + tunerName + "/" + productType + "/" + releaseVersion + "/";
            List<string> files = SharedDeviceMethods.ListDirectoryFolders(folderURL, false);
            if (files == null || files.Count == 0) messageTextBlock.Text = "No startup maps were found on the portal.";
            else mapsListBox.ItemsSource = files;
        }

        void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            var fileName = mapsListBox.SelectedItem as string;
            if (fileName == null) return;
            Close();
            selected(folderURL + fileName, fileName);
        }
    }
}
