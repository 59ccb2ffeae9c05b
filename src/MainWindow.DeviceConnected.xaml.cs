/*
 * Reacts to connection-state notifications for a device and, after a successful device-details
 * read, brings the main window in line with the connected product. All UI work runs inside
 * Dispatcher.Invoke, so the caller's thread waits until it finishes, including any message boxes.
 * The handler reads shared fields that must be set first: newProductInfo holds the freshly read
 * product, showOnlyDeviceInfo picks the mode, and connectionFactory is the open link. It tells the
 * connection loop to stop by setting BreakOutOfConnectionLoop. CreateHTMLWebPage sets those fields
 * and calls the handler directly, so the same flow runs without a new notification.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using TuningLibrary.BL.Entities.ComboBoxBindItem;
using TuningLibrary.Managers;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Event Handlers


        /// <summary>
        /// Known hardware releases, matched by ID against
        /// newProductInfo.CalculatedHardwareReleaseID. It must be filled before a connection
        /// succeeds, since the handler calls Exists and Find on it without a null check.
        /// </summary>
        public List<ComboBoxBindItem> hardwareReleaseTypeList;

        /// <summary>
        /// Acts only on two cases: ReadDeviceDetails with success, and DeviceConnectionFailed.
        /// Every other state, including ReadDeviceDetails with success false, returns without doing
        /// anything.
        /// </summary>
        public void ConnectionFactory_DeviceConnected(ToolManager.States states, bool success)
        {
            if (states == ToolManager.States.ReadDeviceDetails && success)
            {
                // Invoke is synchronous, so the connection loop blocks here until the whole UI
                // flow below has run.
                this.Dispatcher.Invoke(new Action(delegate () {
                    this.SetConnectionImage("connected");
                    // An unknown hardware release ends the flow early. The user is warned, the
                    // loop is told to stop and the icon shows disconnected, but the connection
                    // itself is not closed here.
                    if (this.hardwareReleaseTypeList.Exists((ComboBoxBindItem h) => h.ID == this.newProductInfo.CalculatedHardwareReleaseID) == false)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The hardware release (" + this.newProductInfo.CalculatedHardwareReleaseID.ToString() + ") was not detected. Please contact your manufacturer!", "Invalid Hardware Release", MessageBoxButton.OK, MessageBoxImage.Warning);
                        this.BreakOutOfConnectionLoop = true;
                        this.SetConnectionImage("disconnected");
                        return;
                    }
                    // Find cannot return null here, because the Exists check above has already
                    // passed for the same ID.
                    this.connectionStatusLabel.Content = "Device connected : " + this.hardwareReleaseTypeList.Find((ComboBoxBindItem h) => h.ID == this.newProductInfo.CalculatedHardwareReleaseID).Description;
                    // This processes whatever ProductInfo holds at this point. It is only replaced
                    // with newProductInfo further down, and only on the paths that load device
                    // details.
                    if (ProductInfo != null)
                        this.ProcessProductDetails(ProductInfo);
                    // Device-info-only mode never loads the device. It shows the tester tab, warns
                    // that the device is not legal, then disconnects and drops connectionFactory.
                    if (showOnlyDeviceInfo)
                    {
                        this.testerTabPage.Visibility = Visibility.Visible;
                        this.SetScreenAccess();
                        // The login button appears only when the label is visible and its text
                        // matches this exact string; any other text hides it.
                        if (this.codeSpaceErasedLabel.Content.ToString() == "Device not detected on the portal" && this.codeSpaceErasedLabel.IsVisible)
                            this.loginButton.Visibility = Visibility.Visible;
                        else
                            this.loginButton.Visibility = Visibility.Collapsed;
                        this.assignDeviceButton.Visibility = Visibility.Collapsed;
                        this.statusLabel.Content = "";
                        this.LoadCompleted = true;
                        // A non-null ConnectedDeviceDetails means the portal knew the device but
                        // its details differ. Null means the portal did not find it.
                        if (this.ConnectedDeviceDetails != null)
                            MessageBox.Show(Application.Current.MainWindow, "The device details does not match the details on the portal. Please contact your service provider.", "Device not legal", MessageBoxButton.OK, MessageBoxImage.Warning);
                        else
                            MessageBox.Show(Application.Current.MainWindow, "The device was not detected on the portal. Please contact your service provider. Please ensure that there is an internet connection present!", "Device not legal", MessageBoxButton.OK, MessageBoxImage.Warning);
                        this.BreakOutOfConnectionLoop = true;
                        if (this.connectionFactory != null)
                            this.connectionFactory.Disconnect();
                        // The factory is set to null even if it was already null. Later calls on
                        // this path therefore cannot reuse a disconnected link.
                        this.connectionFactory = null;
                        this.SetConnectionImage("disconnected");
                    }
                    else
                    {
                        // The firmware program number sets which tabs and file controls are shown.
                        // Numbers not listed fall to default, which hides the tester tab.
                        switch (this.newProductInfo.FirmwareProgramNo)
                        {
                            case 251:
                                this.testerTabPage.Visibility = Visibility.Visible;
                                this.fileOpenButton.Visibility = Visibility.Collapsed;
                                this.loadStartupMapButton.Visibility = Visibility.Hidden;
                                this.fileMenu.Visibility = Visibility.Collapsed;
                                this.loadStartupMapButton.Visibility = Visibility.Hidden;
                                break;
                            case 247:
                            case 248:
                                this.testerTabPage.Visibility = Visibility.Visible;
                                this.fileOpenButton.Visibility = Visibility.Visible;
                                this.loadStartupMapButton.Visibility = Visibility.Visible;
                                // The branding flag has the final say on the startup-map button,
                                // overriding the Visible set just above.
                                if (this.ApplicationBranding.AllowStartupMaps)
                                    this.loadStartupMapButton.Visibility = Visibility.Visible;
                                else
                                    this.loadStartupMapButton.Visibility = Visibility.Hidden;
                                this.fileMenu.Visibility = Visibility.Visible;
                                break;
                            case 252:
                                this.testerTabPage.Visibility = Visibility.Visible;
                                // Once an activator map is loaded, the file controls stay hidden
                                // for program number 252, whatever the branding allows.
                                if (this.activatorMapLoaded)
                                {
                                    this.fileOpenButton.Visibility = Visibility.Hidden;
                                    this.loadStartupMapButton.Visibility = Visibility.Hidden;
                                    this.fileMenu.Visibility = Visibility.Hidden;
                                }
                                else
                                {
                                    this.fileOpenButton.Visibility = Visibility.Visible;
                                    this.loadStartupMapButton.Visibility = Visibility.Visible;
                                    this.fileMenu.Visibility = Visibility.Visible;
                                    if (this.ApplicationBranding.AllowStartupMaps)
                                        this.loadStartupMapButton.Visibility = Visibility.Visible;
                                    else
                                        this.loadStartupMapButton.Visibility = Visibility.Hidden;
                                }

                                break;
                            default:
                                this.testerTabPage.Visibility = Visibility.Hidden;
                                this.fileOpenButton.Visibility = Visibility.Visible;
                                this.loadStartupMapButton.Visibility = Visibility.Visible;
                                if (this.ApplicationBranding.AllowStartupMaps)
                                    this.loadStartupMapButton.Visibility = Visibility.Visible;
                                else
                                    this.loadStartupMapButton.Visibility = Visibility.Hidden;
                                this.fileMenu.Visibility = Visibility.Visible;
                                break;
                        }
                        // A null result means the setup table read failed and the user is asked
                        // whether to retry. Yes leaves BreakOutOfConnectionLoop untouched, so the
                        // loop can try again. No stops it. Either way nothing more happens in this
                        // call.
                        var deviceSetupData = this.connectionFactory.ReadSetupDataTable();
                        if (deviceSetupData == null)
                        {
                            this.Dispatcher.Invoke(new Action(delegate ()
                            {
                                if (MessageBox.Show(Application.Current.MainWindow, "The setup table data string was not read correctly. Do you want to retry?", "Setup Table Error", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                                    this.BreakOutOfConnectionLoop = true;
                            }));
                        }
                        // An empty setup table triggers neither the retry prompt nor a load; the
                        // call simply ends.
                        if (deviceSetupData != null && deviceSetupData.Length != 0)
                        {
                            // The real-time table is read only to inspect data[9]. When data is
                            // not null, it must have at least ten entries, or indexing throws.
                            var data = this.connectionFactory.ReadRealTimeTable(15);
                            // With a map already opened offline, device details are never loaded.
                            // Only the status text is updated and, if the controller panel is
                            // visible, an upload/download confirmation is offered.
                            if (this.isMapOpenedOffline)
                            {
                                this.SetConnectionImage("connected");
                                this.Dispatcher.Invoke(new Action(delegate ()
                                {
                                    // Serial links show the port name. Other links show a fixed
                                    // network address.
                                    if (this.connectionFactory.IsSerial)
                                        this.connectionStatusLabel.Content = "Device connected: " + this.hardwareReleaseTypeList.Find((ComboBoxBindItem h) => h.ID == this.newProductInfo.CalculatedHardwareReleaseID).Description + " on " + this.connectionFactory.SerialPort.PortName + " (Offline Map Opened)";
                                    else
                                        this.connectionStatusLabel.Content = "Device connected: " + this.hardwareReleaseTypeList.Find((ComboBoxBindItem h) => h.ID == this.newProductInfo.CalculatedHardwareReleaseID).Description + " on 192.168.4.1 (Offline Map Opened)";
                                    // When the controller panel is visible, the new product is
                                    // adopted and the label is rewritten without the offline-map
                                    // suffix.
                                    if (this.deviceControllerPanel.IsVisible)
                                    {
                                        this.ProductInfo = this.newProductInfo;
                                        if (this.connectionFactory.IsSerial)
                                            this.connectionStatusLabel.Content = "Device connected: " + this.hardwareReleaseTypeList.Find((ComboBoxBindItem h) => h.ID == this.newProductInfo.CalculatedHardwareReleaseID).Description + " on " + this.connectionFactory.SerialPort.PortName;
                                        else
                                            this.connectionStatusLabel.Content = "Device connected: " + this.hardwareReleaseTypeList.Find((ComboBoxBindItem h) => h.ID == this.newProductInfo.CalculatedHardwareReleaseID).Description + " on 192.168.4.1";
                                        // The first argument to ShowUploadDownloadConfirm is true
                                        // only when data[9] is 250.
                                        if (data != null && data[9] == 250)
                                            this.ShowUploadDownloadConfirm(true, false, true);
                                        else
                                            this.ShowUploadDownloadConfirm(false, false, true);
                                    }
                                }));
                            }
                            else if (data != null && data[9] == 250)
                            {
                                // The serial and software comparison runs only when a product is
                                // already shown in a visible panel. Otherwise the new details load
                                // straight away.
                                if (this.deviceControllerPanel.IsVisible && this.ProductInfo != null)
                                {
                                    // Serials are compared as their calculated text, most
                                    // significant part first with each part padded to three
                                    // digits, so parts 1, 23 and 12, 3 stay apart.
                                    if (this.newProductInfo.CalculatedSerialNo == this.ProductInfo.CalculatedSerialNo)
                                    {
                                        // For the same serial with a different software version,
                                        // any open ConnectionForm is closed and the user is told
                                        // before the new settings replace the open map.
                                        if (this.newProductInfo.SoftwareVersion != this.ProductInfo.SoftwareVersion)
                                        {
                                            this.Dispatcher.Invoke(new Action(delegate ()
                                            {
                                                 // Setting the form to null after Close stops later
                                                 // branches from closing it a second time.
                                                 if (this.ConnectionForm != null)
                                                 {
                                                     this.ConnectionForm.Close();
                                                     this.ConnectionForm = null;
                                                 }
                                                 MessageBox.Show(Application.Current.MainWindow, "The program number differs. The current open map will be auto saved and the new settings be loaded.", "Program number differs", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                 // ProductInfo is assigned before
                                                 // LoadConnectedDeviceDetails on every path, so the
                                                 // load sees the new product.
                                                 this.ProductInfo = this.newProductInfo;
                                                 this.LoadConnectedDeviceDetails(deviceSetupData);
                                             }));
                                        }
                                        else
                                            this.Dispatcher.Invoke(new Action(delegate ()
                                            {
                                                ProductInfo = this.newProductInfo;
                                                this.LoadConnectedDeviceDetails(deviceSetupData);
                                            }));
                                    }
                                    else
                                        this.Dispatcher.Invoke(new Action(delegate ()
                                        {
                                            ProductInfo = this.newProductInfo;
                                            this.LoadConnectedDeviceDetails(deviceSetupData);
                                        }));
                                }
                                else
                                    this.Dispatcher.Invoke(new Action(delegate ()
                                    {
                                        ProductInfo = this.newProductInfo;
                                        this.LoadConnectedDeviceDetails(deviceSetupData);
                                    }));
                            }
                            else if (this.ProductInfo != null)
                                this.Dispatcher.Invoke(new Action(delegate ()
                                {
                                    if (ConnectionForm != null)
                                    {
                                        ConnectionForm.Close();
                                        ConnectionForm = null;
                                    }
                                    ProductInfo = this.newProductInfo;
                                    this.LoadConnectedDeviceDetails(deviceSetupData);
                                }));
                            else
                                this.Dispatcher.Invoke(new Action(delegate ()
                                {
                                    ProductInfo = this.newProductInfo;
                                    this.LoadConnectedDeviceDetails(deviceSetupData);
                                }));
                        }
                    }
                }));
            }
            else
            {
                // Only a reported connection failure changes the UI here, by switching the icon to
                // disconnected.
                if (states != ToolManager.States.DeviceConnectionFailed)
                    return;
                // The failure notification may arrive off the UI thread, so the icon update goes
                // through the dispatcher.
                this.Dispatcher.Invoke(new Action(() => this.SetConnectionImage("disconnected")));
            }
        }

        /// <summary>
        /// Builds the device page after a connection: keeps the product and the mode that
        /// ContinueDeviceManagerOpen was given, and runs the connected-device flow with them.
        /// </summary>
        public void CreateHTMLWebPage(bool showOnlyDeviceInfo)
        {
            // Both fields must be set before the call, because the handler reads them. Copying
            // ProductInfo into newProductInfo means the later serial and version comparisons see
            // identical values.
            this.newProductInfo = this.ProductInfo;
            this.showOnlyDeviceInfo = showOnlyDeviceInfo;
            // Calling the handler with ReadDeviceDetails and true always takes the success path.
            // That path expects connectionFactory to be set whenever showOnlyDeviceInfo is false.
            ConnectionFactory_DeviceConnected(ToolManager.States.ReadDeviceDetails, true);
        }

        #endregion

    }
}
