/*
 * Handles three MainWindow jobs: reporting a device as tested to the portal, opening a map file
 * and writing it to a connected device, and reading the device's limit table. Each test report
 * posts the device ID, member ID and a software version string as JSON with the app's key headers.
 * Then, on the UI thread, it either refreshes the device details and screen access or shows the
 * portal's failure message. A chosen map file passes from OpenUnitFile through OpenFile to
 * OpenMapOfflineOperation, which either keeps the table for a later connection or builds a
 * prefixed buffer for FlashMapWrite on a BackgroundWorker. PauseDeviceConnectionThread is set
 * while a file is chosen and written, and whichever step ends that chain clears it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TuningLibrary.BL.Methods;
using System.Threading;
using System.ComponentModel;
using TuningLibrary.BL.Factories.Tuning;
using DeviceManager.WPF.ViewModel;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Factories.ConnectionFactory;
using System.Net;
using System.Net.Sockets;
using TuningLibrary.BL.Entities.Product;
using System.Windows.Controls;
using TuningLibrary.BL.Entities.Security;
using Newtonsoft.Json;
using System.Dynamic;
using DeviceManager.WPF.Controls.Confirmation;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {        
        #region Talvatra        
        /// <summary>
        /// Sends the same body as PerformCompleteDealerTask, but to the completeTalvaTraTest
        /// endpoint. Keep both payloads in step when either changes.
        /// </summary>
        public void PerformCompleteTalvaTraTask()
        {
            // The HTTP call runs synchronously on the calling thread, and each UI step is wrapped
            // in Dispatcher.Invoke so the method works from a worker thread as well as from the UI
            // thread.
            try
            {
                // The WebClient is disposed when this block ends, including when UploadString
                // throws.
                using (var client = new WebClient())
                {
                    // Json.NET serializes an ExpandoObject as a plain JSON object, so the three
                    // properties set below become the keys deviceID, memberID and softwareDetails.
                    dynamic sendData = new ExpandoObject();                      
                    sendData.deviceID = this.ConnectedDeviceDetails.DeviceID;
                    sendData.memberID = this.SessionMember.MemberID;
                    // The version text is plain concatenation: with ReleaseVersion "3",
                    // ChangeSetNo 120 and DevelopmentNo "b", the tuner name is followed by "
                    // Device Manager V3.120b".
                    sendData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                    string serializedExpandoObject = JsonConvert.SerializeObject(sendData);                    

                    // The body goes out as JSON, with the app key in an apikey header and
                    // appAuthKey placed after "Basic " as it is, with no encoding done here.
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", this.appAPIKey); 
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + this.appAuthKey);

                    // UploadString throws a WebException on a network failure or a non-success
                    // HTTP status, and that goes to the catch below rather than to the Success
                    // check.
                    var response = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/completeTalvaTraTest"), "POST", serializedExpandoObject);                    
                    // An unparsable reply throws here, and a reply of null leaves resultData null
                    // so reading Success throws inside the dispatched action; both reach the catch
                    // below.
                    ResponseDTO resultData = JsonConvert.DeserializeObject<ResponseDTO>(response);
                    
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (resultData.Success)
                        {                                                        
                            // On success the device details are requested again using the serial
                            // numbers and hardware release ID held in ProductInfo, and only after
                            // that refresh does SetScreenAccess work out what the user may reach.
                            this.GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Device marked as tested at Talvatra successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            SetScreenAccess();
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device test was not marked as completed. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }));                
                }
            }
            catch (Exception ex)
            {
                // Network, HTTP and parse failures all get this same generic message; the
                // exception detail goes only to the log.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured completing test for the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));

                TuningFactory.LogError("An error occured completing test for the device. Error: " + ex.ToString());
            }
        }
        #endregion

        #region Dealer
        /// <summary>
        /// Asks for confirmation in a modal Confirmation window owned by this window, and hands
        /// that window the action that starts the dealer completion.
        /// </summary>
        private void dealerTestButton_Click(object sender, RoutedEventArgs e)
        {
            string message = "You are about to mark the device as tested. By doing this you confirm that the device is tested and that all functionality is working. Are you sure you want to continue?";
            string caption = "Confrimation";

            Confirmation window = new Confirmation(caption, message, () =>
            {
                PerformCompleteDealer();
            });

            window.Owner = this;
            window.ShowDialog();
        }
        /// <summary>
        /// Shows the loading panel, then runs PerformCompleteDealerTask on a BackgroundWorker so
        /// the web request does not block the UI thread; WorkerCompleted is attached to run when
        /// that work ends.
        /// </summary>
        private void PerformCompleteDealer()
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanelText.Text = "Completing Dealer test...";
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                // This try/catch only guards creating and starting the worker;
                // PerformCompleteDealerTask catches its own exceptions on the worker thread.
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += (object obj, DoWorkEventArgs e) =>
                {
                    PerformCompleteDealerTask();
                };

                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured completing the dealer test for the device. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Sends the same request and handles the reply and errors the same way as
        /// PerformCompleteTalvaTraTask, but posts to completeDealerTest, and here it runs on the
        /// worker started by PerformCompleteDealer.
        /// </summary>
        public void PerformCompleteDealerTask()
        {
            try
            {
                using (var client = new WebClient())
                {
                    dynamic sendData = new ExpandoObject();
                    sendData.deviceID = this.ConnectedDeviceDetails.DeviceID;
                    sendData.memberID = this.SessionMember.MemberID;
                    sendData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                    string serializedExpandoObject = JsonConvert.SerializeObject(sendData);

                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", this.appAPIKey);
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + this.appAuthKey);
                    
                    var response = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/completeDealerTest"), "POST", serializedExpandoObject);
                    ResponseDTO resultData = JsonConvert.DeserializeObject<ResponseDTO>(response);

                    // Reply handling is dispatched to the UI thread because it touches window
                    // state and shows message boxes while this method runs on a worker thread.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (resultData.Success)
                        {                            
                            this.GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Device marked as tested by dealer successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            SetScreenAccess();
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device test was not marked as completed. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }));
                    
                }
            }
            catch (Exception ex)
            {                
                this.Dispatcher.Invoke(new Action(() =>
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured completing test for the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));

                TuningFactory.LogError("An error occured completing test for the device. Error: " + ex.ToString());
            }
        }
        #endregion
               

        #region Map File    
        /// <summary>
        /// The button is disabled while OpenUnitFile runs its modal dialog and is re-enabled
        /// afterwards, even after a logged exception. With a device connected, that happens once
        /// the write worker has started, not when it finishes.
        /// </summary>
        private void fileOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.fileOpenButton.IsEnabled = false;

                this.OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the file open button click event. Error: " + ex.ToString());
            }

            this.fileOpenButton.IsEnabled = true;
        }
        /// <summary>
        /// Does the same as the button handler but leaves the menu item enabled.
        /// </summary>
        private void menuFileOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the menu file open click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// LoadCompleted stays false for the whole dialog-and-open sequence and is set back to true
        /// at the end on every branch, since the catch below does not rethrow.
        /// </summary>
        public void OpenUnitFile()
        {
            this.LoadCompleted = false;
            // Pauses the device connection thread before the dialog opens; the comment in the
            // cancel branch says where it is resumed.
            this.PauseDeviceConnectionThread = true;

            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();

                openFileDialog.Title = "Select a file";
                openFileDialog.Filter = "Files (" + ApplicationBranding.DeviceManagerFileExtensions + ")|" + ApplicationBranding.DeviceManagerFileExtensions;
                openFileDialog.RestoreDirectory = true;

                // set the map path from the app configuration
                string lastMapPath = ConfigurationMethods.RetrieveSettings("MapPath", TypeCode.String);
                // The saved folder is used only if it is non-blank and still exists; otherwise the
                // dialog picks its own start folder.
                if (lastMapPath != null && lastMapPath.Trim() != "" && Directory.Exists(lastMapPath))
                {
                    openFileDialog.InitialDirectory = lastMapPath;
                }

                if (openFileDialog.ShowDialog() == true)
                {
                    // The filter alone does not stop a typed file name of another type, so the
                    // extension is checked again. The extensions setting is lowercased, stripped
                    // of asterisks and split on semicolons, so "*.Ab;*.cd" gives ".ab" and ".cd",
                    // and these are compared with the lowercased extension of the chosen file.
                    if(ApplicationBranding.DeviceManagerFileExtensions.ToLower().Replace("*","").Split(';').Contains(Path.GetExtension(openFileDialog.FileName).ToLower()))
                    {
                        // save the new path to the app configuration
                        ConfigurationMethods.SaveSettings("MapPath", Path.GetDirectoryName(openFileDialog.FileName));

                        // The folder is saved before the file is opened, so it is kept even if the
                        // file later turns out to be incompatible.
                        this.OpenFile(openFileDialog.FileName);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Invalid file selected file. Please try again.", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                        // A rejected extension resumes the connection thread here, since nothing
                        // further runs that would do it.
                        this.PauseDeviceConnectionThread = false;
                    }

                }
                else
                {
                    // Cancelling the dialog resumes the connection thread here, as a rejected file
                    // does. After an accepted file, FlashMapWrite resumes it when the write ends,
                    // or OpenMapOfflineOperation when no device is connected.
                    this.PauseDeviceConnectionThread = false;
                }
            }
            catch (Exception ex)
            {
                #region  Logging
                TuningFactory.LogError("An error occured opening the selected file. Error: " + ex.ToString());
                #endregion

                // A failure here, such as in saving the folder setting, resumes the connection
                // thread so it is not left paused.
                this.PauseDeviceConnectionThread = false;

                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured opening the selected file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            this.LoadCompleted = true;
        }

        /// <summary>
        /// OpenMapOfflineOperation catches its own errors and shows messages, so this catch only
        /// logs anything that still escapes, together with the path.
        /// </summary>
        public void OpenFile(string path)
        {
            try
            {
                this.OpenMapOfflineOperation(path);
            }
            catch (Exception ex)
            {
                #region  Logging
                TuningFactory.LogError("An error occured opening file: " + path + ". Error: " + ex.ToString());
                #endregion
            }
        }
        /// <summary>
        /// Loads the table from the file and checks its size. With no connectionFactory it keeps
        /// the table for a later connection; otherwise it builds the write buffer and starts
        /// FlashMapWrite on a BackgroundWorker, returning as soon as the worker has started.
        /// </summary>
        public void OpenMapOfflineOperation(string path)
        {            
            try
            {
                // A null result from the reader throws at the Length check below and is handled by
                // the outer catch, which clears the flags and shows the generic error.
                this.SetupTableData = GlobalMethods.ReadSetupDataFromFile(path);

                // Tables shorter than 2047 bytes are rejected; a 2047-byte file is the smallest
                // that makes the buffer long enough for the write to index 2047 below.
                if (this.SetupTableData.Length < 2047)
                {
                    // not a valid table
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The map file is not compatible with the device manager! Please try another file.", "Not compatible", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.PauseDeviceConnectionThread = false;
                    return;
                }

                // With no device connected the table is kept, and the upload/download dialog offers
                // it when the search finds a device.
                if (this.connectionFactory == null)
                {
                    // isMapOpenedOffline records that a table is waiting, and the method returns
                    // before any buffer is built.
                    this.isMapOpenedOffline = true;
                    this.PauseDeviceConnectionThread = false;
                    return;
                }

                // The buffer is one byte longer than the table: file byte i goes to index i + 1,
                // which leaves index 0 free for the leading value.
                byte[] newArray = new byte[this.SetupTableData.Length + 1];
                this.SetupTableData.CopyTo(newArray, 1);
                // Index 0 takes 251 ahead of the copied table; FlashMapWrite later compares the
                // first byte of the reply with the first byte of the command data.
                newArray[0] = 251;
                // Index 2047 is overwritten after the copy, replacing file byte 2046; for a
                // 2047-byte file that is the last byte of the 2048-byte buffer.
                newArray[2047] = 60;

                if (newArray != null)
                {
                    try
                    {
                        // The loading panel is shown before the worker starts; FlashMapWrite only
                        // changes its text.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                            this.loadingPleaseWaitPanelText.Text = "Writing file to device...";
                        }));

                        // FlashMapWrite catches its own exceptions, so the catch below covers
                        // only creating and starting the worker.
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.WorkerReportsProgress = true;
                        worker.DoWork += (object obj, DoWorkEventArgs e) =>
                        {
                            // The lambda captures newArray, so the worker writes the buffer built
                            // above.
                            this.FlashMapWrite(newArray);
                        };

                        worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                        worker.RunWorkerAsync();
                    }
                    catch (Exception ex)
                    {
                        // If the worker could not be started, the panel is hidden and the pause
                        // flag is cleared here, since FlashMapWrite will not run to clear it.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.loadingPleaseWaitPanel.Visibility = Visibility.Hidden;
                            this.loadingPleaseWaitPanelText.Text = "";
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured reading and processing the selected map file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }));

                        // activatorMapLoaded is cleared on each failure path, so device settings
                        // navigation is allowed only after a write that succeeded.
                        this.activatorMapLoaded = false;
                        this.PauseDeviceConnectionThread = false;
                        TuningFactory.LogError("An error occured starting the writing file to the device. Error: " + ex.ToString());
                    }
                }
                else
                {
                    this.activatorMapLoaded = false;
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No setup table data in file.", "Missing fields", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                this.activatorMapLoaded = false;
                this.PauseDeviceConnectionThread = false;
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured reading and processing the selected map file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                TuningFactory.LogError("An error occured reading and processing the selected map file. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Runs on the worker thread: writes the buffer as a CloneWrite command, checks the echo,
        /// then reads the table and product info back from the device and rebuilds the screens from
        /// them. Whatever the outcome, it ends by marking the connection live and resuming the
        /// connection thread.
        /// </summary>
        public void FlashMapWrite(byte[] mapData)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanelText.Text = "Saving...";
                }));

                // The connection thread stays paused from here until the last two lines of the
                // method, which run after success, failure and exception alike.
                this.PauseDeviceConnectionThread = true;

                Thread.Sleep(200);

                Command writeData = new Command(CommandType.CloneWrite, mapData);

                // The write goes through the active connection, using the Bluetooth device and
                // delay settings held by the view model.
                byte[] writeResponseData = this.connectionFactory.WriteToSerial(writeData, this.ApplicationDataViewModel.BluetoothDevice, this.ApplicationDataViewModel.BluetoothDeviceDelay);

                // The write counts as accepted only when a reply comes back and its first byte
                // matches the first byte of the command data; a null or empty reply goes to the
                // failure branch.
                if (writeResponseData != null && writeResponseData.Length > 0 && writeResponseData[0] == writeData.CommandData[0])
                {
                    // The one-second wait and the table read run on this worker thread, between
                    // the two UI blocks, so the window keeps responding while they run.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                        this.statusLabel.Content = "Save was successful.";
                        this.commands.Clear(); // Reset Client commands collections
                    }));

                    // The one-second wait comes after the UI reset and before the table is read
                    // back.
                    Thread.Sleep(1000);
                    // Only a non-null, non-empty read counts below; the bytes become the new
                    // SetupTableData as read, with no comparison against what was written.
                    byte[] deviceNewSetupData = this.connectionFactory.ReadSetupDataTable(); // read map to be sure its the right amount of bytes

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                        {
                            // This inner Invoke already runs on the UI thread, so its body
                            // executes at once, before the success message box below appears.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                this.SetupTableData = deviceNewSetupData;

                                // Product info is read again from the device, not from the file,
                                // and parsed before ProcessProductDetails, ProcessSetupTable and
                                // SetScreenAccess use it in that order.
                                byte[] deviceProductData = SharedDeviceMethods.ReadProductInfoData(this.connectionFactory);
                                this.ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(deviceProductData);
                                this.ProcessProductDetails(this.ProductInfo);

                                this.ProcessSetupTable();                                                              
                                this.SetScreenAccess();

                                this.activatorMapLoaded = true; // Tell the front end to allow device settings page navigation     
                                // ContinueDeviceManagerOpen receives the product info just read,
                                // and only after activatorMapLoaded has been set.
                                this.ContinueDeviceManagerOpen(this.ProductInfo, false);
                            }));

                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            this.SetConnectionImage("connected");
                        }
                        else
                        {
                            this.activatorMapLoaded = false;
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }));
                }
                else
                {
                    // A missing or non-matching write reply leaves SetupTableData holding the
                    // file's table, marks the map as not loaded and sets the connection image to
                    // pending.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.activatorMapLoaded = false;

                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        this.statusLabel.Content = "Save was not successful. Please try again.";
                        this.SetConnectionImage("pending");
                    }));
                }
            }
            catch (Exception ex)
            {
                // An exception here is only logged; this method shows no message box for it, and
                // the flags below are still reset.
                this.activatorMapLoaded = false;

                TuningFactory.LogError("An error occured during a major flash process. Error: " + ex.ToString());
            }

            // Reached on every path, including after the catch, so a failed write does not leave
            // the connection thread paused.
            this.DeviceConnectionLive = true;
            this.PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Applies product and setup data passed in as byte arrays without writing to a device. It
        /// stops the connection loop, resets the controls, processes both data sets, shows the
        /// disconnected image and enables the device controller panel.
        /// </summary>
        public void ProcessMapDetails(byte[] productData, byte[] setupData)
        {
            try
            {
                this.BreakOutOfConnectionLoop = true;
                this.ClearControlsToDefaults();

                this.SetupTableData = setupData;

                this.ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(productData);
                this.ProcessProductDetails(this.ProductInfo);

                this.ProcessSetupTable();
                this.SetConnectionImage("disconnected");

                this.deviceControllerPanel.IsEnabled = true;

                // The null check runs after ProcessSetupTable and after the panel is enabled, so
                // the message appears over controls that have already been reset.
                if (this.SetupTableData == null)
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No data could be read from file!", "No Data Detected", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                #region Logging
                TuningFactory.LogError("An error occured reading device manager map file. Error: " + ex.ToString());
                #endregion

                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured reading device manager map file!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Reads the limit table from the connected device and walks it three bytes at a time. Each
        /// triple goes to ProcessTableLimitDataSet when the first byte of the next one arrives, and
        /// a triple of 250, 250, 250 ends the walk with true. For bytes 10, 20, 30, 250, 250, 250,
        /// the triple 10, 20, 30 is passed on at the fourth byte, then the next triple matches and
        /// the method returns true without passing it on.
        /// </summary>
        public bool ProcessTableLimits()
        {
            try
            {                
                // Without a connectionFactory no read is tried.
                if (connectionFactory != null)
                {
                    byte[] limitResultData = this.connectionFactory.ReadLimitTable();

                    if (limitResultData != null && limitResultData.Length > 0)
                    {
                        // The three slots and their flags are reused for each triple, and the
                        // flags are cleared only after a full triple has been passed on.
                        int byteOne = 0, byteTwo = 0, byteThree = 0;

                        bool byteOneSet = false, byteTwoSet = false, byteThreeSet = false;

                        foreach (byte limitByte in limitResultData)
                        {
                            // A full triple is handed on at the start of the following iteration,
                            // before the current byte fills slot one.
                            if (byteOneSet && byteTwoSet && byteThreeSet)
                            {
                                ProcessTableLimitDataSet(byteOne, byteTwo, byteThree);

                                byteOneSet = false;
                                byteTwoSet = false;
                                byteThreeSet = false;
                            }

                            if (!byteOneSet)
                            {
                                byteOne = Convert.ToInt32(limitByte);
                                byteOneSet = true;
                            }
                            else if (!byteTwoSet)
                            {
                                byteTwo = Convert.ToInt32(limitByte);
                                byteTwoSet = true;
                            }
                            else
                            {
                                byteThree = Convert.ToInt32(limitByte);
                                byteThreeSet = true;
                            }

                            // The end marker is tested right after each byte, so the all-250
                            // triple returns before it could be handed on.
                            if (byteThreeSet && byteTwoSet && byteOneSet && byteTwo == 250 && byteThree == 250 && byteOne == 250)
                            {
                                return true;
                            }
                        }
                    }                    
                    else
                    {
                        return false;
                    }
                }

                // False covers a missing connection, an empty or null read, and bytes that run out
                // before the end marker.
                return false;
            }
            catch (Exception ex)
            {
                // Dispatcher.Invoke lets the message box appear whatever thread calls this; the
                // error is shown with ex.Message only, it is not logged, and false is returned.
                this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Error occured reading the command (250) response. Please contact your service provider. Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
                return false;
            }
        }
        #endregion
    }
}
