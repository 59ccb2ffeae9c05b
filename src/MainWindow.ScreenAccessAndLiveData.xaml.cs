/*
 * Shows the main window's live gauges, login state and device actions, and decides which device
 * actions are allowed. Background code passes raw byte arrays to ProcessRealTimeData, which stores
 * them in the view model, and to LoadConnectedDeviceDetails, which loads device details on a
 * BackgroundWorker. Any code that changes the session, device details or product details should
 * end with a call to SetScreenAccess, which rebuilds every button and message from SessionMember,
 * ProductInfo and ConnectedDeviceDetails. Code that may run off the UI thread reaches controls
 * through the Dispatcher. Every public method here catches its own exceptions and logs them
 * through TuningFactory.LogError instead of passing them to the caller.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Enum.Shared;
namespace DeviceManager.WPF {
    public partial class MainWindow : Window {
        #region Control Events
        #region Live Data ---------------------------------------------

        /// <summary>
        /// Hides the digital gauge panel for one live value when the device reports both limits as
        /// zero. The call blocks until the UI thread has run the change, so worker threads can call
        /// it.
        /// </summary>
        public void ProcessTableLimitDataSet(int tableID, int minValue, int maxValue) {
            try {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Table IDs 0 to 14 follow the same order as the bytes in ProcessRealTimeData,
                    // so table 0 is RPM at data[0] and table 14 is the error code at data[14]. Any
                    // other ID changes nothing.
                    switch (tableID)
                    {
                        case 0:
                            // Only a 0/0 pair hides a panel, and no branch here ever shows it
                            // again. A pair such as 0/255 leaves the panel as it was.
                            if (minValue == 0 && maxValue == 0) {
                                rpmDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 1:
                            if (minValue == 0 && maxValue == 0) {
                                speedDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 2:
                            if (minValue == 0 && maxValue == 0) {
                                mapDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 3:
                            if (minValue == 0 && maxValue == 0) {
                                throttleTPSDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 4:
                            if (minValue == 0 && maxValue == 0) {
                                lambdaDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 5:
                            if (minValue == 0 && maxValue == 0) {
                                waterTemperatureDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 6:
                            if (minValue == 0 && maxValue == 0) {
                                airTemperatureDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 7:
                            if (minValue == 0 && maxValue == 0) {
                                potDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 8:
                            if (minValue == 0 && maxValue == 0) {
                                batteryDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 9:
                            if (minValue == 0 && maxValue == 0) {
                                altitudeDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 10:
                            if (minValue == 0 && maxValue == 0) {
                                fuelPressureDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 11:
                            if (minValue == 0 && maxValue == 0) {
                                downSwitchDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 12:
                            if (minValue == 0 && maxValue == 0) {
                                upSwitchDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 13:
                            if (minValue == 0 && maxValue == 0) {
                                pedalTPSDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 14:
                            if (minValue == 0 && maxValue == 0) {
                                errorCodeDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                    }
                }));
            } catch (Exception ex) {
                // An exception thrown inside the dispatched delegate reaches this catch, so a
                // failure here is logged rather than passed back to the caller.
                TuningFactory.LogError("Error occured setting limits. Error: " + ex.ToString());
            }
        }
        #endregion

        #region Button Events
        /// <summary>
        /// The menu items and the toolbar buttons both lead to the same DoLogin and DoLogout, so
        /// login behaviour only has to change in those two methods.
        /// </summary>
        private void menuLogin_Click(object sender, RoutedEventArgs e) {
            DoLogin();
        }
        private void menuLogout_Click(object sender, RoutedEventArgs e) {
            DoLogout();
        }
        private void logoutButton_Click(object sender, RoutedEventArgs e) {
            DoLogout();
        }
        private void loginButton_Click(object sender, RoutedEventArgs e) {
            DoLogin();    
        }
        /// <summary>
        /// Reconnects the device through ReconnectDevice and does not change the session.
        /// </summary>
        private void menuReconnect_Click(object sender, RoutedEventArgs e) {
            ReconnectDevice();
        }
        /// <summary>
        /// Close starts the window's normal closing sequence, so any Closing handlers still run.
        /// </summary>
        private void menuExit_Click(object sender, RoutedEventArgs e) {
            Close();
        }
        #endregion
        #endregion
        #region Methods
        /// <summary>
        /// Opens the login dialog as a modal child of this window. It passes the window two
        /// callbacks: SetSessionLoginDetails for a successful login and CloseLoginWindowCallback
        /// for when the dialog closes.
        /// </summary>
        public void DoLogin() {
            try {
                // The non-null loginWindow field marks a dialog that is already open, so a second
                // click does not open a second one.
                if (loginWindow == null) {
                    var rememberEmailAddress = ConfigurationMethods.RetrieveSettings("RememberEmailAddress", System.TypeCode.String);
                    // A stored value with commas keeps only its first entry, so "first, second"
                    // becomes "first".
                    if (rememberEmailAddress.Contains(","))
                    {
                        rememberEmailAddress = rememberEmailAddress.Split(',')[0].Trim();
                    }
                    loginWindow = new DeviceManager.WPF.Controls.Login.Login(SetSessionLoginDetails, CloseLoginWindowCallback, rememberEmailAddress, ApplicationBranding.PortalURL, GetLanguageDictionary(ApplicationDataViewModel.Language), ApplicationBranding.CustomerCode);
                    loginWindow.Owner = this;
                    // ShowDialog blocks until the dialog closes. Because of this, loginWindow
                    // stays set for the dialog's whole lifetime unless a callback clears it.
                    loginWindow.ShowDialog();
                }
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured opening the login window. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Clears the reference that DoLogin checks, so the next login click builds a new dialog.
        /// </summary>
        public void CloseLoginWindowCallback(){
            try {
                loginWindow = null;
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured during the close login window callback method. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Logs out only after the user answers Yes. Answering No leaves the session and the batch
        /// number unchanged.
        /// </summary>
        public void DoLogout() {
            try {
                if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "You are about to logout. Are you sure you want to continue?", "Logout", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes) {
                    // A null member sends SetSessionLoginDetails down its logged-out branch, which
                    // resets the user labels and then calls SetScreenAccess.
                    SetSessionLoginDetails(null, "");
                    // The batch number is reset to the string "0" instead of being cleared.
                    sessionBatchNo = "0";
                }
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured logging out. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Rebuilds the visibility of every device action from the current session, product and
        /// portal device record. It first hides everything, then shows only what the current state
        /// allows. All of this runs on the UI thread, so any thread may call it.
        /// </summary>
        public void SetScreenAccess() {
            try {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // This reset list decides the default state. fileOpenButton and fileMenu are
                    // not in it, so they keep their last visibility unless a branch below sets
                    // them.
                    this.setBatchNoButton.Visibility = Visibility.Collapsed;
                    this.codeSpaceErasedLabel.Visibility = Visibility.Collapsed;
                    this.dispatchDeviceButton.Visibility = Visibility.Collapsed;
                    this.dispatchGroupButton.Visibility = Visibility.Collapsed;
                    this.printBarcodeButton.Visibility = Visibility.Collapsed;
                    this.assignDeviceButton.Visibility = Visibility.Collapsed;
                    this.logoutButton.Visibility = Visibility.Collapsed;
                    this.loginButton.Visibility = Visibility.Visible;
                    this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                    this.loadStartupMapButton.Visibility = Visibility.Collapsed;
                    this.activateButton.Visibility = Visibility.Collapsed;
                    this.talvaTraTestButton.Visibility = Visibility.Collapsed;
                    this.dealerTestButton.Visibility = Visibility.Collapsed;
                    this.acceptButton.Visibility = Visibility.Collapsed;
                    this.deviceStatusTextBox.Text = "";
                    this.batchNoTextBox.Text = "";
                    this.boardDateTextBox.Text = "";
                    // A height of zero hides the dispatch group row. Only a VehicleTunerAdmin
                    // session gives it back its 22-pixel height.
                    this.dispatchGroupInfoRow.Height = new GridLength(0);
                    // Login state alone sets the login and logout buttons. This happens even when
                    // no product has been read.
                    if (SessionMember != null)
                    {
                        this.logoutButton.Visibility = Visibility.Visible;
                        this.loginButton.Visibility = Visibility.Collapsed;
                        // Admin members also get the dispatch group list loaded and the batch
                        // number button shown.
                        if(SessionMember.MemberTypeID == (int)MemberType.VehicleTunerAdmin) {
                            ListManufacturerDispatchGroupData();
                            this.dispatchGroupInfoRow.Height = new GridLength(22);
                            this.setBatchNoButton.Visibility = Visibility.Visible;
                        }
                    }
                    // With no ProductInfo nothing past the login buttons is shown, and the status
                    // text boxes stay empty.
                    if (ProductInfo != null) {
                        if(ProductInfo.ProductReleaseID == 0) {
                            this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            this.codeSpaceErasedLabel.Content = "Product release not initialised! Contact manufacturer!";
                            // A ProductReleaseID of 0 stops the connection loop, and no other
                            // device action is shown for this product.
                            this.BreakOutOfConnectionLoop = true;
                        } else {
                            // Without a portal record for the device, only the "not detected"
                            // message appears.
                            if (ConnectedDeviceDetails != null) {
                                this.deviceStatusTextBox.Text = ConnectedDeviceDetails.DeviceStatusType.Description;
                                this.batchNoTextBox.Text = ConnectedDeviceDetails.BatchNo.ToString();
                                // BoardDate is shown as its first two digits, a slash and the next
                                // two digits, so 1208 becomes "12/08" and 812 (0812) "08/12". Zero
                                // or negative values are shown as plain numbers.
                                if(ConnectedDeviceDetails.BoardDate > 0){
                                    // ToString("0000") keeps every digit of a value above 9999, so
                                    // 12345 is shown as "12/34".
                                    this.boardDateTextBox.Text = ConnectedDeviceDetails.BoardDate.ToString("0000").Substring(0, 2) + "/" + ConnectedDeviceDetails.BoardDate.ToString("0000").Substring(2, 2);
                                } else {
                                    this.boardDateTextBox.Text = ConnectedDeviceDetails.BoardDate.ToString();
                                }
                                // A logged-in member is handled in one of three branches:
                                // CompanyID equal to 1, CompanyID above 1, or otherwise
                                // MemberTypeID 4. A member who fits none of these gets no device
                                // actions apart from the barcode button.
                                if(SessionMember != null) {
                                    if(SessionMember.CompanyID == 1) {
                                        if(SessionMember.MemberTypeID == (int)MemberType.VehicleTunerAdmin) {
                                            // An admin can dispatch a device only when its status
                                            // is 1 and its batch number is the string "0".
                                            if(ConnectedDeviceDetails.DeviceStatusTypeID == 1 && ConnectedDeviceDetails.BatchNo == "0") {
                                                this.dispatchDeviceButton.Visibility = Visibility.Visible;
                                            }
                                        } else {
                                            // Only statuses 2, 3 and 7 are handled for other
                                            // company-1 members. Any other status leaves all
                                            // actions hidden.
                                            switch(ConnectedDeviceDetails.DeviceStatusTypeID) {
                                                case 2:
                                                    if(ConnectedDeviceDetails.DealerCompanyID == 1 && ConnectedDeviceDetails.CustomerMemberID == 1) {
                                                        // The product with release 7 and program 251 is
                                                        // received at once through PerformReceiveDevice, and
                                                        // no button is shown for it.
                                                        if(ProductInfo.ProductReleaseID == 7 && ProductInfo.FirmwareProgramNo == 251) {
                                                            /* Auto Receive Bootloader devices */
                                                            this.PerformReceiveDevice();
                                                        } else {
                                                            if(ProductInfo != null) {
                                                                // The firmware upload button appears only when bit 0
                                                                // of DeviceFeatures is 1 and BlockFirmwareLoad is
                                                                // false. When bit 0 is 0 the button keeps the
                                                                // Collapsed state set by the reset above. The same
                                                                // check is repeated in the branches below.
                                                                if(Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) {
                                                                    if(ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad == false) {
                                                                        this.uploadFirmwareButton.Visibility = Visibility.Visible;
                                                                    } else {
                                                                        this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    } else {
                                                        this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                        this.codeSpaceErasedLabel.Content = "Device was dispatched to Dealer";
                                                    }
                                                    break;
                                                case 3:
                                                    // Program 252 goes through the test and accept
                                                    // steps. Every other program is handled in the else
                                                    // branch at the end of this case.
                                                    if(ProductInfo.FirmwareProgramNo == 252) {
                                                        if(ConnectedDeviceDetails.TalvaTraTestCompleted) {
                                                            // The serial number is compared as the text "00 00
                                                            // 00 00", so the spacing in this string must match
                                                            // the format of BoardSerialNo exactly.
                                                            if(ConnectedDeviceDetails.BoardSerialNo == "00 00 00 00") {
                                                                if(ProductInfo.ProductReleaseID == 13 && ProductInfo.FirmwareProgramNo == 252) {
                                                                    this.acceptButton.Visibility = Visibility.Visible;
                                                                } else {
                                                                    this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                                    this.codeSpaceErasedLabel.Content = "Please load the activator program (252) to accept device";
                                                                }
                                                            } else {
                                                                // Once the test is done and the board has a serial
                                                                // number, the activate button is shown. Firmware
                                                                // upload is then considered as well.
                                                                this.activateButton.Visibility = Visibility.Visible;
                                                                if((ProductInfo.ProductReleaseID == 7 && ProductInfo.FirmwareProgramNo  == 251) || ProductInfo.CalculatedBoardSerialNo != "00 00 00 00") {
                                                                    /* If we got here it means we are dealing with a device that is for a bootloadable release number */
                                                                    if(Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 0) {
                                                                        this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                                        this.codeSpaceErasedLabel.Content = "Bootloader not present";
                                                                    } else {
                                                                        if(ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad == false) {
                                                                            this.uploadFirmwareButton.Visibility = Visibility.Visible;
                                                                        } else {
                                                                            this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        } else {
                                                            if(!ConnectedDeviceDetails.TalvaTraTestCompleted) {
                                                                this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                                this.codeSpaceErasedLabel.Content = "Talvatra test is not completed";
                                                                // While the activator map is loaded, only the test
                                                                // button is offered and the file controls are
                                                                // hidden. Before that, the file controls are shown
                                                                // so a map can be loaded.
                                                                if(activatorMapLoaded == true) {
                                                                    this.talvaTraTestButton.Visibility = Visibility.Visible;
                                                                    this.fileOpenButton.Visibility = Visibility.Collapsed;
                                                                    this.fileMenu.Visibility = Visibility.Collapsed;
                                                                    this.loadStartupMapButton.Visibility = Visibility.Collapsed;
                                                                } else {
                                                                    this.talvaTraTestButton.Visibility = Visibility.Collapsed;
                                                                    this.fileOpenButton.Visibility = Visibility.Visible;
                                                                    this.fileMenu.Visibility = Visibility.Visible;
                                                                    this.loadStartupMapButton.Visibility = Visibility.Visible;
                                                                }
                                                            }
                                                        }
                                                    } else {
                                                        // For programs other than 252, a board whose serial
                                                        // number is all zeros asks for program 252.
                                                        // Otherwise activation becomes available after
                                                        // either the TalvaTra test or the dealer test.
                                                        if(ConnectedDeviceDetails.BoardSerialNo == "00 00 00 00") {
                                                            this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                            this.codeSpaceErasedLabel.Content = "Activator Program 252 required";
                                                        } else {
                                                            if(ConnectedDeviceDetails.TalvaTraTestCompleted || ConnectedDeviceDetails.DealerTestCompleted) {
                                                                this.activateButton.Visibility = Visibility.Visible;
                                                            }
                                                        }
                                                        if(ProductInfo != null) {
                                                            if(Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) {
                                                                if(ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad == false) {
                                                                    this.uploadFirmwareButton.Visibility = Visibility.Visible;
                                                                } else {
                                                                    this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case 7:
                                                    // Status 7 gives company-1 members the assign
                                                    // button, the file controls and the startup map
                                                    // button, with the usual firmware upload check.
                                                    this.assignDeviceButton.Visibility = Visibility.Visible;
                                                    this.fileOpenButton.Visibility = Visibility.Visible;
                                                    this.loadStartupMapButton.Visibility = Visibility.Visible;
                                                    this.fileMenu.Visibility = Visibility.Visible;
                                                    if(ProductInfo != null) {
                                                        if(Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) {
                                                            if(ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad == false) {
                                                                this.uploadFirmwareButton.Visibility = Visibility.Visible;
                                                            } else {
                                                                this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                                                            }
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                    } else if(SessionMember.CompanyID > 1){
                                        // Members with CompanyID above 1 are handled by dealer
                                        // statuses: 4 is received, 5 runs the dealer test and then
                                        // allows activation, and 7 allows assignment.
                                        switch(ConnectedDeviceDetails.DeviceStatusTypeID) {
                                            case 4:
                                                // This compares DealerCompany.CompanyID, not
                                                // DealerCompanyID. If DealerCompany is null, the
                                                // exception goes to the outer catch and the
                                                // remaining controls keep their reset state.
                                                if(ConnectedDeviceDetails.DealerCompany.CompanyID == SessionMember.CompanyID && ConnectedDeviceDetails.CustomerMemberID == 1) {
                                                    this.PerformReceiveDevice();
                                                } else {
                                                    this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                    this.codeSpaceErasedLabel.Content = "Device was not dispatched to your dealer details";
                                                }
                                                break;
                                            case 5:
                                                if(ConnectedDeviceDetails.DealerCompany.CompanyID == SessionMember.CompanyID && ConnectedDeviceDetails.CustomerMemberID == 1) {
                                                    // For status 5, the dealer test has to be completed
                                                    // before the activate button is offered.
                                                    if(!ConnectedDeviceDetails.DealerTestCompleted) {
                                                        this.dealerTestButton.Visibility = Visibility.Visible;
                                                    } else {
                                                        this.activateButton.Visibility = Visibility.Visible;
                                                    }
                                                } else {
                                                    this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                    this.codeSpaceErasedLabel.Content = "Device was not dispatched to your dealer details";
                                                }
                                                break;
                                            case 7:
                                                this.assignDeviceButton.Visibility = Visibility.Visible;
                                                if(ProductInfo != null) {
                                                    if(Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) {
                                                        if(ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad == false) {
                                                            this.uploadFirmwareButton.Visibility = Visibility.Visible;
                                                        } else {
                                                            this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                                                        }
                                                    }
                                                }
                                                break;
                                        }
                                    } else if(SessionMember.MemberTypeID == 4) {
                                        // For MemberTypeID 4, statuses 4 and 6 are handled the
                                        // same way: the device is received and classified only if
                                        // its CustomerMemberID matches this member.
                                        switch(ConnectedDeviceDetails.DeviceStatusTypeID) {
                                            case 4:
                                            case 6:
                                            // PerformReceiveDevice runs before
                                            // DoDeviceClassification, and both run on the UI
                                            // thread inside this dispatched delegate.
                                            if(ConnectedDeviceDetails.CustomerMemberID == SessionMember.MemberID) {
                                                this.PerformReceiveDevice();
                                                this.DoDeviceClassification();
                                            } else {
                                                this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                this.codeSpaceErasedLabel.Content = "Device was not dispatched to customer";
                                            }
                                            break;
                                            case 7:
                                                this.assignDeviceButton.Visibility = Visibility.Visible;
                                                if(ProductInfo != null) {
                                                    if(Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) {
                                                        if(ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad == false) {
                                                            this.uploadFirmwareButton.Visibility = Visibility.Visible;
                                                        } else {
                                                            this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                                                        }
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                } else {
                                    // Without a login, only a device with status 7 offers the file
                                    // tools, the assign button and firmware upload.
                                    if(ConnectedDeviceDetails.DeviceStatusTypeID == 7) {
                                        this.fileOpenButton.Visibility = Visibility.Visible;
                                        this.loadStartupMapButton.Visibility = Visibility.Visible;
                                        this.fileMenu.Visibility = Visibility.Visible;
                                        this.assignDeviceButton.Visibility = Visibility.Visible;
                                        if(ProductInfo != null) {
                                            if(Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) {
                                                if(ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad == false) {
                                                    this.uploadFirmwareButton.Visibility = Visibility.Visible;
                                                } else {
                                                    this.uploadFirmwareButton.Visibility = Visibility.Collapsed;
                                                }
                                            }
                                        }
                                    } else {
                                        if(ProductInfo != null) {
                                            // For any other status without a login, programs 251
                                            // and 252 show a login prompt. Other programs show
                                            // nothing.
                                            if(ProductInfo.FirmwareProgramNo == 251 || ProductInfo.FirmwareProgramNo == 252) {
                                                this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                this.codeSpaceErasedLabel.Content = "Please login in to enable further options on the device";
                                            }
                                        }                                        
                                    }
                                }
                                // The barcode button depends only on the status being above 3. It
                                // applies whether or not someone is logged in.
                                if (ConnectedDeviceDetails.DeviceStatusTypeID > 3)
                                {
                                    this.printBarcodeButton.Visibility = Visibility.Visible;
                                }
                            } else {
                                // This message appears when a product was read but
                                // ConnectedDeviceDetails is null, for example when the portal
                                // lookup in ProcessLoadConnectedDeviceDetails was skipped.
                                this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                this.codeSpaceErasedLabel.Content = "Device not detected on the portal";
                            }
                        }
                    }
                }));
            } catch(Exception ex) {
                // Exceptions thrown inside the dispatched delegate come back through Invoke and
                // are logged here. Controls reset before the failure stay hidden.
                TuningFactory.LogError("An error occured setting the screen access. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Applies a login result or a logout (a null member), then refreshes the screen. It sets
        /// labels directly rather than through the Dispatcher, so it has to run on the UI thread.
        /// </summary>
        public void SetSessionLoginDetails(Member memberDetails, string emailAddress) {
            try {
                SessionMember = memberDetails;
                if(SessionMember != null) {
                    // The remembered email is cleared first and rewritten only when a non-blank
                    // address is supplied. A login with a blank address therefore forgets the
                    // stored one.
                    ConfigurationMethods.SaveSettings("RememberEmailAddress", "");
                    this.loggedInUserDetailsLabel.Content = SessionMember.FirstName + " " + SessionMember.LastName;
                    this.loggedInUserCompanyLabel.Content = SessionMember.CompanyName;
                    this.logoutButton.Visibility = Visibility.Visible;
                    this.loginButton.Visibility = Visibility.Collapsed;
                    if (emailAddress != null && emailAddress.Trim() != "")
                    {
                        ConfigurationMethods.SaveSettings("RememberEmailAddress", emailAddress);
                    }
                    // On success the dialog is closed and the field is cleared, so DoLogin can
                    // open a new dialog later.
                    if (loginWindow != null)
                    {
                        loginWindow.Close();
                        loginWindow = null;
                    }
                    // A company-1 admin who logs in while a device is connected, with the product
                    // read but no portal record for it, has the device added at once.
                    if (DeviceConnectionLive && ProductInfo != null && ConnectedDeviceDetails == null && SessionMember.MemberTypeID == (int)MemberType.VehicleTunerAdmin && SessionMember.CompanyID == 1) {
                        PerformAddDevice();
                    }

                } else {
                    // Only the labels change here. SetScreenAccess, called after both branches,
                    // swaps the login and logout buttons.
                    this.loggedInUserDetailsLabel.Content = "Not logged in";
                    this.loggedInUserCompanyLabel.Content = "Not logged in";
                }
                // SetScreenAccess runs after both login and logout, so the allowed actions always
                // match the new session.
                SetScreenAccess();
            } catch(Exception ex) {
                TuningFactory.LogError("An error occure setting the session logged in user details. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Decodes one live data frame of at least 15 bytes into the view model, then updates the
        /// error message and switch pictures on the UI thread.
        /// </summary>
        public void ProcessRealTimeData(byte[] data) {
            try {
                // A shorter frame is ignored and nothing changes. A null array throws, and the
                // exception is caught and logged.
                if(data.Length >= 15) {
                    // RPM arrives in hundreds, so byte 35 becomes 3500. Each byte is 0 to 255, so
                    // the range is 0 to 25500.
                    ApplicationDataViewModel.RPM = Convert.ToInt32(data[0]) * 100;
                    ApplicationDataViewModel.Speed = Convert.ToInt32(data[1]);
                    ApplicationDataViewModel.Map = Convert.ToInt32(data[2]);
                    ApplicationDataViewModel.ThrottleTPS = Convert.ToInt32(data[3]);
                    ApplicationDataViewModel.Lambda = Convert.ToInt32(data[4]);
                    ApplicationDataViewModel.WaterTemperature = Convert.ToInt32(data[5]);
                    ApplicationDataViewModel.AirTemperature = Convert.ToInt32(data[6]);
                    ApplicationDataViewModel.POT = Convert.ToInt32(data[7]);
                    // Battery arrives in tenths of a unit, so byte 125 becomes 12.5.
                    ApplicationDataViewModel.Battery = Convert.ToDouble(data[8]) / 10;
                    ApplicationDataViewModel.Altitude = Convert.ToInt32(data[9]);
                    ApplicationDataViewModel.FuelPressure = Convert.ToInt32(data[10]);
                    ApplicationDataViewModel.DownSwitch = Convert.ToInt32(data[11]);
                    ApplicationDataViewModel.UpSwitch = Convert.ToInt32(data[12]);
                    ApplicationDataViewModel.PedalTPS = Convert.ToInt32(data[13]);
                    ApplicationDataViewModel.ErrorCode = Convert.ToInt32(data[14]);

                    // The view model is updated on the calling thread, but image and label changes
                    // have to run on the UI thread. Invoke blocks until they are done.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Only codes 253 and 24 show a message. Any other code leaves the label as
                        // it was, so an old message stays after the error clears.
                        switch(ApplicationDataViewModel.ErrorCode) {
                            case 253:
                                if(this.codeSpaceErasedLabel.Visibility != Visibility.Visible) {
                                    this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                }
                                this.codeSpaceErasedLabel.Content = "Code space is erased! Contact manufacturer!";
                                break;
                            case 24:
                                if(this.codeSpaceErasedLabel.Visibility != Visibility.Visible) {
                                    this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                }
                                this.codeSpaceErasedLabel.Content = "Bootloader Not Present!";
                                break;
                        }
                        // Pictures are replaced only for switch panels that
                        // ProcessTableLimitDataSet has not collapsed. Any value above zero shows
                        // the "on" image.
                        if(downSwitchDigitalPanel.Visibility != System.Windows.Visibility.Collapsed)
                        {
                            if(ApplicationDataViewModel.DownSwitch > 0)
                            {
                                downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                            } else {
                                downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                            }
                        }
                        if(upSwitchDigitalPanel.Visibility != System.Windows.Visibility.Collapsed)
                        {
                            if(ApplicationDataViewModel.UpSwitch > 0)
                            {
                                upSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                            } else {
                                upSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                            }
                        }
                    }));
                }
            } catch(Exception ex) {
                TuningFactory.LogError("Error occured processing real time thread data. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Sets every live value back to 0, as when no device is connected.
        /// </summary>
        public void ResetRealtimeValues() {
            // Only view model values change here. The switch pictures and the error label keep
            // their last state until ProcessRealTimeData runs again.
            ApplicationDataViewModel.RPM = 0;
            ApplicationDataViewModel.Speed = 0;
            ApplicationDataViewModel.Map = 0;
            ApplicationDataViewModel.ThrottleTPS = 0;
            ApplicationDataViewModel.Lambda = 0;
            ApplicationDataViewModel.WaterTemperature = 0;
            ApplicationDataViewModel.AirTemperature = 0;
            ApplicationDataViewModel.POT = 0;
            ApplicationDataViewModel.Battery = 0;
            ApplicationDataViewModel.Altitude = 0;
            ApplicationDataViewModel.FuelPressure = 0;
            ApplicationDataViewModel.DownSwitch = 0;
            ApplicationDataViewModel.UpSwitch = 0;
            ApplicationDataViewModel.PedalTPS = 0;
            ApplicationDataViewModel.ErrorCode = 0;
        }
        /// <summary>
        /// Shows the connection state ("connected", "disconnected" or "pending") in the status bar.
        /// It is called from any thread, so the picture changes through the dispatcher.
        /// </summary>
        public void SetConnectionImage(string state) {
            // BeginInvoke queues the change without waiting. The state text is used directly as
            // the resource file name, so only names that have a matching PNG will load.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                connectionImage.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/" + state + ".png", UriKind.Relative));
            }));
        }
        /// <summary>
        /// Shows the loading panel, then reads the device details on a BackgroundWorker so the UI
        /// thread stays free. WorkerCompleted runs when the worker has finished.
        /// </summary>
        public void LoadConnectedDeviceDetails(byte[] setupTableData) {
            try {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.statusLabel.Content = "";
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));
                // A new worker is created for each call, so two quick calls can run
                // ProcessLoadConnectedDeviceDetails at the same time.
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += delegate(object obj, DoWorkEventArgs e) {
                    this.ProcessLoadConnectedDeviceDetails(setupTableData);
                };
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerCompleted);
                worker.RunWorkerAsync();
            } catch(Exception ex) {
                TuningFactory.LogError("An error occured during the load connected device details method. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// The worker's body. It resets the controls, reads the limit table for programs that need
        /// it (reconnecting if needed), looks up the device on the portal, then applies the setup
        /// table and the screen access on the UI thread.
        /// </summary>
        public void ProcessLoadConnectedDeviceDetails(byte[] setupTableData) {
            string portName;
            try {
                // LoadCompleted becomes true only at the end. An early return or an exception
                // leaves it false.
                LoadCompleted = false;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                    // Controls are cleared before any new device data is applied, so values from a
                    // previous device are not left on screen.
                    ClearControlsToDefaults();
                }));
                // Without a connection nothing is loaded, but LoadCompleted is still set to true.
                if(connectionFactory != null) {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        SetConnectionImage("connected");
                        if(ProductInfo != null) {
                            ProcessProductDetails(ProductInfo);
                        }
                    }));
                    // Only these firmware program numbers need the limit table before the setup
                    // table is used. Other programs, and a product that was not read, go straight
                    // to the portal lookup.
                    if (ProductInfo != null && (ProductInfo.FirmwareProgramNo == 247 || ProductInfo.FirmwareProgramNo == 248 || ProductInfo.FirmwareProgramNo == 251 || ProductInfo.FirmwareProgramNo == 252))
                    {
                        bool success = true;
                        // ProcessTableLimits is called in the loop condition before every pass.
                        // With a visible panel, the first three failures each reconnect and the
                        // fourth shows an error and stops, so the table is read at most four
                        // times.
                        int limitTableLoadAttempts = 0;
                        while (!ProcessTableLimits() && limitTableLoadAttempts <= 3)
                        {
                            success = false;
                            // The panel's visibility is read through the Dispatcher because this
                            // code runs on the worker thread.
                            if (this.Dispatcher.Invoke(() => this.deviceControllerPanel.IsVisible))
                            {
                                // On the fourth failed read the connection loop is stopped and the
                                // user is told to reconnect.
                                if (limitTableLoadAttempts >= 3)
                                {
                                    BreakOutOfConnectionLoop = true;
                                    Thread.Sleep(250);
                                    /* Show error message to reconnect device */
                                    this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The limit table data string was not read correctly. Please reconnect the device", "Limit Table Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand)));
                                    // This return skips the portal lookup and the screen update,
                                    // and leaves LoadCompleted false.
                                    return;
                                } else {
                                    /* Attempt to reconnect connection factory */
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        loadingPleaseWaitPanelText.Text = "Reconnecting device, Please wait...";
                                    }));
                                    if (connectionFactory != null)
                                    {
                                        if (connectionFactory.SerialPort != null)
                                        {
                                            /* Serial port connection */
                                            portName = connectionFactory.SerialPort.PortName;
                                            // The port name is saved before Disconnect so the new
                                            // connection can open the same port.
                                            connectionFactory.Disconnect();
                                            Thread.Sleep(250);
                                            ConnectionFactory connectionFactoryCOM = new ConnectionFactory(portName);
                                            // The new connection replaces the old one only if its
                                            // port opened. Otherwise the old, disconnected factory
                                            // is kept and the next pass retries with it.
                                            if (connectionFactoryCOM.SerialPort != null && connectionFactoryCOM.SerialPort.IsOpen)
                                            {
                                                connectionFactory = connectionFactoryCOM;
                                            }
                                        }
                                        else
                                        {
                                            /* TCP connection */
                                            connectionFactory.Disconnect();
                                            Thread.Sleep(250);
                                            // The TCP reconnect always uses a fixed host and port,
                                            // not the previous socket's endpoint. The new
                                            // connection is kept only if its socket connected.
                                            ConnectionFactory connectionFactoryTCP = new ConnectionFactory("192.168.4.1", 8882);
                                            if (connectionFactoryTCP.Socket != null && connectionFactoryTCP.Socket.Connected)
                                            {
                                                connectionFactory = connectionFactoryTCP;
                                            }
                                        }
                                    }
                                    // After a reconnect, success is set back to true. If the next
                                    // ProcessTableLimits call succeeds, the loop ends and loading
                                    // continues.
                                    success = true;
                                }
                            } else {
                                // When the panel is hidden, this pass only stops the connection
                                // loop and leaves success false, so the method returns after the
                                // loop.
                                BreakOutOfConnectionLoop = true;
                                Thread.Sleep(250);
                            }
                            limitTableLoadAttempts++;
                        }
                        // success holds the result of the last failed pass, so a false value ends
                        // the load here without a portal lookup.
                        if (!success)
                        {
                            return;
                        }
                    }
                    // The setup table is stored before ProcessSetupTable runs below, and that
                    // method reads it from this field.
                    SetupTableData = setupTableData;
                    // The record is cleared first, so a skipped or failed lookup cannot leave
                    // details from a previous device in place.
                    ConnectedDeviceDetails = null;
                    // The portal lookup is skipped if any of the four serial number bytes is 255.
                    // ConnectedDeviceDetails then stays null, and SetScreenAccess shows its "not
                    // detected" message.
                    if (ProductInfo != null && ProductInfo.DeviceSerialNumber0 != 255 && ProductInfo.DeviceSerialNumber1 != 255 && ProductInfo.DeviceSerialNumber2 != 255 && ProductInfo.DeviceSerialNumber3 != 255) {
                        GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                    }
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // ProcessSetupTable runs before SetScreenAccess in the same UI call, so
                        // the screen access is worked out after the setup table has been applied.
                        ProcessSetupTable();
                        SetScreenAccess();
                    }));
                }
                // This is reached only when the load ran to the end, or when there was no
                // connection factory.
                LoadCompleted = true;
            } catch(Exception ex) {
                TuningFactory.LogError("An error occured loading the connected device details. Error: " + ex.ToString());
            }
        }
        #endregion
    }
}
