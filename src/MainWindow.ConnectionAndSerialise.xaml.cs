/*
 * Handles the device's connection lifecycle and the steps that add a device to the portal and
 * dispatch it. The reconnect methods set BreakOutOfConnectionLoop to stop the current connection
 * loop, drop connectionFactory, and start a new background thread running ConnectionDoWork when no
 * live one exists. Adding and dispatching run on BackgroundWorker threads and set
 * PauseDeviceConnectionThread while they work. They send JSON POSTs with apikey and Basic
 * authorization headers and route every UI change through Dispatcher.Invoke. Dispatch writes a
 * changed copy of the cached setup table to the device, and it tells the portal only when the
 * device's reply echoes the first byte sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System;
using System.ComponentModel;
using System.Windows.Media.Effects;
using DeviceManager.WPF.ViewModel;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Threading;
using System.Timers;
using System.Windows.Threading;
using TuningLibrary.BL.Factories.ConnectionFactory;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Portal;
using System.Net;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.Security;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using DeviceManager.WPF.Controls.Batch;
using DeviceManager.WPF.Entities.ManufacturerDispatchGroup;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using CommandType = TuningLibrary.BL.Enum.Shared.CommandType;
using TuningLibrary.BL.Entities;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Enum.Shared;
using System.Data;
using System.Dynamic;
using System.ComponentModel.DataAnnotations;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Connection
        /// <summary>
        /// Reconnects the device detail after the fact that a map was loaded from the file.
        /// This will mean that the device must be disconnected, if there is an active device and then reconnected.
        /// </summary>
        public void ReconnectDeviceAfterMapLoad()
        {
            // Takes one of three paths. The offline-map path and the final fallback do the same
            // full teardown and restart. The live-connection path always clears the offline state,
            // but it disconnects and restarts only while the device controller panel is visible.
            try
            {
                // A map opened offline takes this path even when no device is connected, so
                // connectionFactory may already be null.
                if (isMapOpenedOffline)
                {
                    //Stop the current loop
                    this.BreakOutOfConnectionLoop = true;

                    //Disconnect the device
                    if (connectionFactory != null)
                    {
                        //Disconnect the device
                        this.connectionFactory.Disconnect();

                        //Flag the connection to false
                        this.DeviceConnectionLive = false;
                    }

                    //Reset the connection to null
                    this.connectionFactory = null;

                    //Restart the connection thread
                    if (ConnectionThread == null || (ConnectionThread != null && !ConnectionThread.IsAlive))
                    {
                        // Clears the stop flag set at the top of this path before the new thread
                        // starts. The new thread is created only when the old one has ended or
                        // never existed. If the old thread is still alive, no new thread starts
                        // and the flag stays true.
                        this.BreakOutOfConnectionLoop = false;
                        ConnectionThread = new Thread(ConnectionDoWork);
                        // A background thread does not keep the process running once the
                        // foreground threads, such as the UI thread, have exited.
                        ConnectionThread.IsBackground = true;
                        ConnectionThread.Start();
                    }
                }
                else if (connectionFactory != null && DeviceConnectionLive)
                {
                    // Reached only when a factory exists and the connection is marked live but no
                    // offline map is open. Here DeviceConnectionLive is not set to false, unlike
                    // in the other two paths.
                    this.BreakOutOfConnectionLoop = true;

                    //The map has been reset so the offline mode flag must be set to false
                    isMapOpenedOffline = false;

                    //Forcibly destroy the map path details
                    mapPathDetail = "";

                    //Visualy set the disconnected status
                    this.SetConnectionImage("disconnected");

                    //Check if the device controller panel is visisble
                    if (deviceControllerPanel.IsVisible)
                    {
                        //Disconnect the device
                        if (connectionFactory != null)
                        {
                            // Repeats the null check made by the enclosing branch before it calls
                            // Disconnect.
                            this.connectionFactory.Disconnect();
                        }

                        //Reset the connection to null
                        this.connectionFactory = null;

                        //Restart the connection thread
                        if (ConnectionThread == null || (ConnectionThread != null && !ConnectionThread.IsAlive))
                        {
                            // Same restart rule as the offline path: clear the stop flag, then
                            // start a fresh background ConnectionDoWork thread only if none is
                            // alive.
                            this.BreakOutOfConnectionLoop = false;
                            ConnectionThread = new Thread(ConnectionDoWork);
                            ConnectionThread.IsBackground = true;
                            ConnectionThread.Start();
                        }
                    }
                }
                else
                {
                    //Stop the current loop
                    this.BreakOutOfConnectionLoop = true;

                    //Disconnect the device
                    if (connectionFactory != null)
                    {
                        //Disconnect the device
                        this.connectionFactory.Disconnect();

                        //Flag the connection to false
                        this.DeviceConnectionLive = false;
                    }

                    //Reset the connection to null
                    this.connectionFactory = null;

                    //Restart the connection thread
                    if (ConnectionThread == null || (ConnectionThread != null && !ConnectionThread.IsAlive))
                    {
                        // Fallback restart, identical to the offline path. A still-running thread
                        // blocks the restart and leaves BreakOutOfConnectionLoop set to true.
                        this.BreakOutOfConnectionLoop = false;
                        ConnectionThread = new Thread(ConnectionDoWork);
                        ConnectionThread.IsBackground = true;
                        ConnectionThread.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failure partway through can leave the stop
                // flag set or the factory already nulled.
                TuningFactory.LogError("Reconnect error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reconnects the device detail.
        /// This will mean that the device must be disconnected and then reconnected
        /// </summary>
        public void ReconnectDevice()
        {
            // Unlike the map-load variant, the first two cases only signal the loop and mark the
            // link as down. They do not call Disconnect or start a thread. Only the third case
            // tears down and restarts.
            try
            {
                // A live connection with a factory: the running loop is told to stop, and the
                // teardown of the factory is left to that loop.
                if (connectionFactory != null && DeviceConnectionLive)
                {
                    //Resume the background connection thread
                    if (PauseDeviceConnectionThread)
                    {
                        // Clears the pause so that a paused loop is not left idle while the stop
                        // flag is pending.
                        PauseDeviceConnectionThread = false;
                    }

                    this.BreakOutOfConnectionLoop = true;

                    //Give the connection loop enough time
                    Thread.Sleep(100);

                    //Flag the connection status
                    DeviceConnectionLive = false;
                    // The 100 ms sleep above runs on the calling thread before the status icon
                    // changes, so on the UI thread it blocks the window for that time.
                    SetConnectionImage("disconnected");
                }
                else if (connectionFactory == null && ConnectionThread != null && ConnectionThread.IsAlive)
                {
                    //Resume the background connection thread
                    if (PauseDeviceConnectionThread)
                    {
                        // A thread still alive with no factory means the loop is still trying to
                        // connect. It gets the same unpause and stop signal as the live case, with
                        // no wait.
                        PauseDeviceConnectionThread = false;
                    }

                    // No sleep here, unlike the live case, because there is no open connection for
                    // the loop to close first.
                    this.BreakOutOfConnectionLoop = true;

                    //Flag the connection status
                    DeviceConnectionLive = false;
                    SetConnectionImage("disconnected");
                }
                else
                {
                    // Any other state: no live thread, or a factory that is not marked live. The
                    // factory is disconnected if present and a new connection thread is started.
                    if (connectionFactory != null)
                    {
                        //Stop the current loop
                        this.BreakOutOfConnectionLoop = true;

                        //Disconnect the device
                        this.connectionFactory.Disconnect();

                        //Flag the connection to false
                        this.DeviceConnectionLive = false;
                    }

                    //Reset the connection to null
                    this.connectionFactory = null;

                    //Restart the connection thread
                    if (ConnectionThread == null || (ConnectionThread != null && !ConnectionThread.IsAlive))
                    {
                        // Clears the stop flag only when a new thread will actually be created.
                        this.BreakOutOfConnectionLoop = false;
                        ConnectionThread = new Thread(ConnectionDoWork);
                        ConnectionThread.IsBackground = true;
                        ConnectionThread.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Connection error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds a new device to the portal
        /// </summary>        
        private void PerformAddDevice()
        {
            // The pause is set here on the calling thread, but it is cleared at the end of
            // PerformAddDeviceTask on the worker thread, after the portal call finishes or fails.
            try
            {
                PauseDeviceConnectionThread = true;

                // Invoke runs synchronously on the UI thread, so this works whether the method is
                // called from the UI thread or from another thread.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    statusLabel.Content = "Opening Device...";
                    loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Visible;
                }));

                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

                //Add the device to the server as a new device                     
                worker.DoWork += (obj, e) =>
                {
                    // The whole portal request and the device read run on the worker thread.
                    // PerformAddDeviceTask marshals its own UI updates.
                    PerformAddDeviceTask();
                };

                worker.RunWorkerCompleted += WorkerCompleted;
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Catches only errors from setting up the worker. Exceptions thrown inside DoWork
                // are captured by BackgroundWorker and passed to the completed handler instead.
                TuningFactory.LogError("An error occured adding the device to the database. Error: " + ex.ToString());
            }
        }


        /// <summary>
        /// Builds the add-device request from the current ProductInfo and session member. On
        /// success it re-reads the device and refreshes the portal details. It clears
        /// PauseDeviceConnectionThread on every path, because the catch does not return.
        /// </summary>
        public void PerformAddDeviceTask()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    dynamic query = new ExpandoObject();

                    // Joins the four serial bytes from index 3 down to 0, each left-padded to
                    // three digits. For example, values 12, 5, 200, 7 give "012 005 200 007".
                    query.SerialNo = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                    query.HardwareReleaseTypeID = ProductInfo.CalculatedHardwareReleaseID;
                    query.MemberID = SessionMember.MemberID;
                    // DevelopmentNo is appended directly after ChangeSetNo with no separator. The
                    // same string is built again in the dispatch request.
                    query.SoftwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                    // Json.NET writes the ExpandoObject as a plain JSON object whose property
                    // names are the four members set above.
                    string strData = JsonConvert.SerializeObject(query);

                    //Set the request headers
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", appAPIKey);
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                    // An HTTP error status makes UploadString throw a WebException. That goes to
                    // the catch below and shows the internet-connection message.
                    var strResult = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/addDevice"), "POST", strData);
                    // Only Success and Message from the parsed response are used.
                    ResponseDTO result = JsonConvert.DeserializeObject<ResponseDTO>(strResult);
                    // After the portal accepts the device, the product info is read from the
                    // device again through connectionFactory. The portal details are then fetched
                    // again on this worker thread before the screen is refreshed.
                    if (result.Success)
                    {
                        //Retrieve the product info
                        ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(this.connectionFactory));

                        //Dynamically update the portal info as the device has been added successfully.
                        GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);

                        // ProcessProductDetails, SetScreenAccess and the status icon all touch
                        // controls, so they run inside one dispatcher call on the UI thread.
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            //Visually refresh the product info
                            ProcessProductDetails(ProductInfo);

                            SetScreenAccess();
                            SetConnectionImage("connected");
                            // LoadCompleted is set only on this success path. A rejected request
                            // or an exception leaves it unchanged.
                            LoadCompleted = true;

                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was added successfully!", "Success?", MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);

                        }));
                    }
                    else
                    {
                        // A portal refusal shows the server's own message text rather than a fixed
                        // string.
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, result.Message, "Error", MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in the network call, the parsing or the device re-read,
                // gets the same generic internet-connection warning.
                TuningFactory.LogError("An error occured serialising the device. Error: " + ex.ToString());

                this.Dispatcher.Invoke((Action)(() =>
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured adding the device to the system. Please ensure that your internet connection is working and try again.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                }));
            }

            // Runs after success, refusal and caught exceptions alike, so the connection thread
            // resumes in each case.
            PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Retrieves the connected device details from the portal
        /// </summary>
        public void GetConnectedDeviceDetails(string serialNumber, string boardSerialNo, int hardwareReleaseTypeID, bool isConnectionThread)
        {
            // Clearing first means the details end up null unless the lookup below succeeds.
            try
            {
                //Clear the current device
                ConnectedDeviceDetails = null;

                // For the serial written as four 255 groups, no request is made and the details
                // stay null.
                if (serialNumber != "255 255 255 255")
                {
                    //Get the device data.
                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(ApplicationBranding.PortalURL, serialNumber, boardSerialNo, hardwareReleaseTypeID, appAPIKey, appAuthKey, isConnectionThread);
                }
            }
            catch
            {
                // Any lookup error is swallowed and leaves the details null. Callers such as the
                // dispatch task then read DeviceID from this field.
                ConnectedDeviceDetails = null;
            }
        }
        #endregion

        #region Serialise

        /// <summary>
        /// Passed as the callback to the Batch dialog. It stores the chosen batch number, then
        /// either dispatches at once or only refreshes the group label that shows the batch.
        /// </summary>
        public void SetBatchNoAndDispatchToTalvaTra(string batchNo, bool dispatchDevice)
        {
            // sessionBatchNo equal to "0" means no batch is set. Both dispatchDeviceButton_Click
            // and the group label read it that way.
            this.sessionBatchNo = batchNo;

            if (dispatchDevice)
            {
                // The flag decides whether choosing a batch also starts the dispatch or only
                // updates the display.
                PerformDispatchToTalvaTra();
            }
            else
            {
                // Refreshes the dispatch group label so that it shows the new batch number.
                ListManufacturerDispatchGroupData();
            }
        }

        /// <summary>
        /// Opens a new window that allows you to change the batch no of the serialising manager.
        /// </summary>
        private void SetBatchNoButton_Click(object sender, RoutedEventArgs e)
        {
            //Open the batch window
            DeviceManager.WPF.Controls.Batch.Batch batchControl = new DeviceManager.WPF.Controls.Batch.Batch(SetBatchNoAndDispatchToTalvaTra, ApplicationBranding.CustomerCode, sessionBatchNo, false);
            // Setting the owner keeps the dialog centred on and above this window.
            batchControl.Owner = this;
            // ShowDialog blocks until the dialog closes. Any callback to
            // SetBatchNoAndDispatchToTalvaTra happens before this call returns.
            batchControl.ShowDialog();
        }

        /// <summary>
        /// Allows you to save data into the device in order to confirm the serial no.
        /// </summary>        
        private void dispatchDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            // With no batch set, a batch must be chosen first. The dialog gets true as its last
            // argument here, and false from the batch button.
            if (sessionBatchNo == "0")
            {
                //Open the batch window
                DeviceManager.WPF.Controls.Batch.Batch batchControl = new DeviceManager.WPF.Controls.Batch.Batch(SetBatchNoAndDispatchToTalvaTra, ApplicationBranding.CustomerCode, sessionBatchNo, true);
                batchControl.Owner = this;
                batchControl.ShowDialog();
            }
            else
            {
                // A batch is already set, so the dispatch starts with the stored number.
                PerformDispatchToTalvaTra();
            }
        }

        /// <summary>
        /// Allows you to save data into the device in order to confirm the serial no.
        /// </summary>
        private void PerformDispatchToTalvaTra()
        {
            // Unlike PerformAddDevice, the pause flag is set inside the worker task, not here. The
            // connection thread keeps running until the task starts.
            try
            {
                // Uses loadingPleaseWaitPanelText for the message, while the add-device path
                // writes to statusLabel.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Dispatching device...";
                    loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Visible;
                }));

                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

                //Save Data in the E eprom
                worker.DoWork += (obj, e) =>
                {
                    // The device write and the portal call both run on the worker thread.
                    PerformDispatchToTalvaTraTask();
                };

                worker.RunWorkerCompleted += WorkerCompleted;
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Only errors from setting up the worker reach here. Errors inside the task are
                // caught and reported by the task itself.
                TuningFactory.LogError("An error occured dispatching the device. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Pauses the connection thread and makes sure the setup table is cached. It patches that
        /// table for the hardware release, writes it to the device, and calls the portal only when
        /// the device reply matches. The pause is cleared at the end on every path.
        /// </summary>
        public void PerformDispatchToTalvaTraTask()
        {
            // The 200 ms sleep after pausing gives the connection loop time to release the serial
            // link before this thread writes to it.
            try
            {
                PauseDeviceConnectionThread = true;

                //Give the serial manager time to close
                Thread.Sleep(200);

                //Check if we need to read the setup table for the first time
                if (SetupTableData == null)
                {
                    // The table is read from the device only once and then kept in SetupTableData.
                    // Later dispatches reuse and change that same cached array.
                    if (connectionFactory != null)
                    {
                        //Read the setup table and store the value locally. In the event of a reset the table must be re-read to prevent errors with overwirted memory.
                        SetupTableData = connectionFactory.ReadSetupDataTable();
                    }
                }

                //Set the serialisation values for the hardware release
                switch (ProductInfo.CalculatedHardwareReleaseID)
                {
                    // Only hardware releases 15, 16, 18, 19 and 23 change bytes 13, 63 and 102,
                    // and each uses its own fixed values. Any other release sends the cached table
                    // with those bytes unchanged. The changes are made to the cached array, so
                    // they stay for later dispatches.
                    case 15:
                        SetupTableData[13] = 55;
                        SetupTableData[63] = 29;
                        SetupTableData[102] = 88;
                        break;
                    case 16:
                        SetupTableData[13] = 59;
                        SetupTableData[63] = 201;
                        SetupTableData[102] = 187;
                        break;
                    case 18:
                        SetupTableData[13] = 15;
                        SetupTableData[63] = 98;
                        SetupTableData[102] = 199;
                        break;
                    case 19:
                        SetupTableData[13] = 16;
                        SetupTableData[63] = 8;
                        SetupTableData[102] = 162;
                        break;
                    case 23:
                        SetupTableData[13] = 18;
                        SetupTableData[63] = 99;
                        SetupTableData[102] = 129;
                        break;
                }

                // The buffer is one byte longer than the setup table, and the table is copied in
                // from index 1, so index 0 is free for the leading value set below. The serialised
                // marker goes on the last byte, as the map-file write puts it.
                Byte[] bytes = new Byte[SetupTableData.Length + 1];
                // Table byte i lands at buffer index i + 1. For a 128-byte table, the buffer has
                // 129 bytes, and table byte 127 at index 128 is then overwritten by the marker.
                SetupTableData.CopyTo(bytes, 1);

                //Set the serialised marker
                bytes[bytes.Length - 1] = 60;

                //Force the serial to 251 to force the serialisation process
                bytes[0] = 251;

                this.Dispatcher.Invoke((Action)(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Serialisation device...";
                }));

                // The command carries the full buffer, including the leading byte and the marker.
                Command command = new Command(CommandType.DeviceSerialisation, bytes);
                // The Bluetooth flag and delay from the shared view model are passed through, so
                // the same call serves both kinds of link.
                byte[] deviceResult = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // A null reply, an empty reply and a reply whose first byte differs from the first
                // byte sent each get the same "save was not successful" warning.
                if (deviceResult != null)
                {
                    if (deviceResult.Length > 0)
                    {
                        // Success means the device echoes the first byte of the data sent. Only
                        // then is the portal told about the dispatch.
                        if (deviceResult[0] == command.CommandData[0])
                        {
                            // The device has already been written at this point, so a portal
                            // failure below leaves the device changed while the portal is not
                            // updated.
                            using (WebClient client = new WebClient())
                            {
                                this.Dispatcher.Invoke((Action)(() =>
                                {
                                    loadingPleaseWaitPanelText.Text = "Updating database...";
                                }));

                                dynamic query = new ExpandoObject();

                                // Needs ConnectedDeviceDetails from an earlier portal lookup. If
                                // it is null, the exception goes to the outer catch and shows the
                                // dispatch error.
                                query.DeviceID = this.ConnectedDeviceDetails.DeviceID;
                                query.MemberID = this.SessionMember.MemberID;
                                query.BatchNo = sessionBatchNo;
                                query.SoftwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                                string strData = JsonConvert.SerializeObject(query);

                                //Set the request headers
                                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                                client.Headers.Add("apikey", appAPIKey);
                                client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                                //Send the dispatch command
                                var strResult = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/markDeviceAsDispatch"), "POST", strData);
                                // As with adding a device, only Success and Message from the
                                // response are used.
                                ResponseDTO result = JsonConvert.DeserializeObject<ResponseDTO>(strResult);
                                if (result.Success)
                                {
                                    // Everything in this delegate runs on the UI thread, including
                                    // the portal lookup in GetConnectedDeviceDetails, so the
                                    // window waits for that request.
                                    this.Dispatcher.Invoke((Action)(() =>
                                    {
                                        loadingPleaseWaitPanelText.Text = "Confirming device data...";

                                        //Clear the command set if in the flasher
                                        this.commands.Clear();

                                        //Dynamically update the portal info as the device has been added successfully.
                                        GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                                        // Screen access is recalculated after the details are
                                        // refreshed, so it reflects the device's new portal state.
                                        SetScreenAccess();

                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was marked as accepted!", "Success", MessageBoxButton.OK,
                                        MessageBoxImage.Asterisk);

                                        SetConnectionImage("connected");
                                    }));
                                }
                                else
                                {
                                    // A portal refusal shows the server's message but does not
                                    // reset the status icon, unlike the device-failure paths
                                    // below.
                                    this.Dispatcher.Invoke((Action)(() =>
                                    {
                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, result.Message, "Error", MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                                    }));
                                }
                            }
                        }
                        else
                        {
                            // The device replied with a first byte other than the one sent.
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                                SetConnectionImage("connected");
                            }));
                        }
                    }
                    else
                    {
                        // The device returned an empty reply.
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                            SetConnectionImage("connected");
                        }));
                    }
                }
                else
                {
                    // The write returned no reply at all.
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        SetConnectionImage("connected");
                    }));
                }
            }
            catch (Exception ex)
            {
                // A failed network call, a null ConnectedDeviceDetails or a failed device read all
                // end here with one log entry and one message.
                TuningFactory.LogError("An error occured dispatching the device to TalvaTra. Error: " + ex.ToString());

                this.Dispatcher.Invoke((Action)(() =>
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured dispatching the device to TalvaTra. Please ensure that your internet connection is working and try again.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                }));
            }

            // Resumes the connection thread after every outcome, including the caught exceptions.
            PauseDeviceConnectionThread = false;
        }
        #endregion

        /// <summary>
        /// Changes controls directly without Dispatcher.Invoke, so it must be called on the UI
        /// thread. It is reached from the Batch dialog callback, which runs while ShowDialog is
        /// open.
        /// </summary>
        public void ListManufacturerDispatchGroupData()
        {
            try
            {
                // Only members of type VehicleTunerAdmin load group data. For anyone else, the
                // row, label, button and SessionManGroupData are left as they were.
                if (SessionMember != null && SessionMember.MemberTypeID == (int)MemberType.VehicleTunerAdmin)
                {
                    // A height of 22 makes the dispatch group info row visible for admins.
                    dispatchGroupInfoRow.Height = new System.Windows.GridLength(22);

                    using (WebClient client = new WebClient())
                    {
                        //Set the request headers
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        client.Headers.Add("apikey", appAPIKey);
                        client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                        // A GET request with the member ID as the last path segment. This call
                        // blocks the UI thread until the portal answers.
                        var strResult = client.DownloadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/listManufacturerDispatchGroupDetails/" + SessionMember.MemberID.ToString()));

                        // An empty or whitespace-only reply is treated the same as a group with no
                        // device list: the label shows "Not detected", the group data is cleared
                        // and the group button is hidden.
                        if (strResult != null && strResult.Trim() != "")
                        {
                            SessionManGroupData = JsonConvert.DeserializeObject<ManufacturerDispatchGroupDeviceManagerDTO>(strResult);

                            // A reply that parses but has no device list is treated like an empty
                            // reply.
                            if (SessionManGroupData.DeviceSerialNumbers != null)
                            {
                                // The group button is shown only when the list has at least one
                                // serial. An empty list hides it but still fills in the label.
                                if (SessionManGroupData.DeviceSerialNumbers.Count > 0)
                                {
                                    dispatchGroupButton.Visibility = System.Windows.Visibility.Visible;
                                }
                                else
                                {
                                    dispatchGroupButton.Visibility = System.Windows.Visibility.Collapsed;
                                }

                                // A batch of "0" is shown as NOT SET. For example, group 7 with
                                // three devices gives "Batch No: NOT SET, Group ID: 7, Device
                                // Count: 3".
                                if (sessionBatchNo == "0")
                                {
                                    dispatchGroupInfoLabel.Content = "Batch No: NOT SET, Group ID: " + SessionManGroupData.ManufacturerDispatchGroupID.ToString() + ", Device Count: " + SessionManGroupData.DeviceSerialNumbers.Count.ToString();
                                }
                                else
                                {
                                    // Any other batch is shown as stored, for example "Batch No:
                                    // B12, Group ID: 7, Device Count: 3".
                                    dispatchGroupInfoLabel.Content = "Batch No: " + sessionBatchNo + ", Group ID: " + SessionManGroupData.ManufacturerDispatchGroupID.ToString() + ", Device Count: " + SessionManGroupData.DeviceSerialNumbers.Count.ToString();
                                }
                            }
                            else
                            {
                                // With no device list, the label shows "Not detected", the group
                                // data is dropped and the group button is hidden.
                                dispatchGroupInfoLabel.Content = "Not detected";
                                SessionManGroupData = null;
                                dispatchGroupButton.Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }
                        else
                        {
                            dispatchGroupInfoLabel.Content = "Not detected";
                            SessionManGroupData = null;
                            dispatchGroupButton.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    }
                }
            }
            catch
            {
                // On any error, only the group data is cleared. The label and the button keep
                // whatever they showed before.
                SessionManGroupData = null;
            }
        }
    }
}
