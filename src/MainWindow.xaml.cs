/*
 * Runs a background loop that searches serial ports (and, for names without "COM", a network
 * socket) for a device, reads its product info and checks firmware version, blacklist status and
 * customer codes before it opens the device screen, starts classification or adds the device. Once
 * a device is kept, the same loop polls its real-time table and sends queued commands one per
 * pass, dropping the link after repeated empty reads. Flags shared with the UI thread steer the
 * loop: PauseDeviceConnectionThread makes it idle, and BreakOutOfConnectionLoop or
 * ClosingApplication tear the connection down and end it. Upload, download, clone and
 * classification pause the loop, use connectionFactory directly (table writes run on a
 * BackgroundWorker) and clear the pause when they end. A write counts as successful when the first
 * response byte equals the command's first data byte.
 */
using DeviceManager.WPF.Entities.SetupTable;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.SharedControls.UploadDownload;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Forms.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using DataObject = System.Windows.DataObject;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace DeviceManager.WPF
{
  public partial class MainWindow : Window
  {
    #region Threads

    /// <summary>
    /// Loop body for the connection thread. In search mode (connectionFactory null) it probes
    /// ports; in connected mode it polls the kept connection.
    /// </summary>
    public void ConnectionDoWork()
    {
      try
      {
        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                
        // The loop ends only through the break in the teardown branch; every other exception is
        // caught per pass below, so the thread keeps retrying.
        while (true)
        {
          try
          {
            // While paused, the pass only sleeps 200 ms and touches no device, leaving
            // connectionFactory to the upload/download code for the length of its operation.
            if (!PauseDeviceConnectionThread)
            {
              if (BreakOutOfConnectionLoop || ClosingApplication)
              {
                // Teardown: the disconnect time is stored in lastActiveConnectionTime, which the
                // COM lock release below measures its 5 seconds from.
                if (connectionFactory != null)
                {
                  connectionFactory.Disconnect();
                  connectionFactory = null;
                  lastActiveConnectionTime = DateTime.Now;
                }

                DeviceConnectionLive = false;
                ConnectedDeviceDetails = null;

                // The break flag is cleared before leaving, so it is not still set the next time
                // the loop reads it.
                BreakOutOfConnectionLoop = false;

                ResetRealtimeValues();
                SetConnectionImage("disconnected");
                statusLabel.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                  statusLabel.Content = "No device connected";
                }), DispatcherPriority.ApplicationIdle, null);

                break;
              }
              if (connectionFactory == null)
              {
                Product newProductInfo = null;

                // Port order: the saved default comes first when present. Without a lock, the
                // other ports follow; with the lock, only the default is tried. Example: ports
                // COM3 and COM5 with default COM5 give [COM5, COM3] unlocked and [COM5] locked; a
                // locked default that is absent gives an empty list, so the pass only sleeps.
                List<string> comports = System.IO.Ports.SerialPort.GetPortNames().ToList();
                List<string> com = new List<string>();

                var defaultCom = ConfigurationMethods.RetrieveSettings("DefaultComPortName", TypeCode.String);
                var COMLocked = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean));
                if (defaultCom != null && defaultCom != "")
                {
                  // The lock is released only when it is set, more than 5 seconds have passed
                  // since the last active connection and resetComs is set.
                  if (COMLocked && DateTime.Now > lastActiveConnectionTime.AddSeconds(5) && resetComs)
                  {
                    COMLocked = false;
                    ConfigurationMethods.SaveSettings("LockCOMPort", "false");
                  }

                  if (comports.Contains(defaultCom))
                  {
                    com.Add(defaultCom);
                  }
                  // Reads the stored setting rather than the local COMLocked, which gives the same
                  // result after the save just above.
                  if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean)))
                  {
                    foreach (string item in comports)
                    {
                      if (item != defaultCom)
                      {
                        com.Add(item);
                      }
                    }
                  }
                }
                else
                {
                  // No saved default: every port name is tried in the order GetPortNames returns.
                  com = comports;
                }



                foreach (string comportName in com)
                {
                  // Set by a version mismatch or a blacklisted device further down; the scan stops
                  // at the next port and the next outer pass runs the teardown.
                  if (BreakOutOfConnectionLoop)
                  {
                    break;
                  }

                  // BeginInvoke at ApplicationIdle queues the label update without making the
                  // connection thread wait for the UI.
                  statusLabel.Dispatcher.BeginInvoke(new System.Action(() =>
                  {
                    statusLabel.Content = "Searching for device " + comportName;
                  }), DispatcherPriority.ApplicationIdle, null);
                  
                  ConnectionFactory conf = null;
                  if (comportName.ToUpper().Contains("COM"))
                  {
                    conf = new ConnectionFactory(comportName);
                    // A port that did not open is disconnected and conf set to null, so the probe
                    // below is skipped and the else branch moves on after 200 ms.
                    if (conf.SerialPort == null || !conf.SerialPort.IsOpen)
                    {
                      SetConnectionImage("disconnected");
                      if (conf != null)
                      {
                        conf.Disconnect();
                        conf = null;
                      }
                    }
                  }
                  else
                  {

                    // Names without "COM" are tried as a socket to a fixed host and port instead
                    // of a serial port.
                    conf = new ConnectionFactory("192.168.4.1", 8882);
                    if (conf.Socket == null || !conf.Socket.Connected)
                      {
                        SetConnectionImage("disconnected");
                        if (conf != null)
                        {
                          conf.Disconnect();
                          conf = null;
                        }
                      }
                  }

                  if (conf != null)
                  {
                    // A null product info means the port answered with nothing recognisable; that
                    // case reaches the disconnect after this block and the next port is tried.
                    byte[] productData = SharedDeviceMethods.ReadProductInfoData(conf);
                    newProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(productData);

                    // Invoke, not BeginInvoke: the search text is cleared before the message boxes
                    // and screen updates that may follow.
                    this.Dispatcher.Invoke((System.Action)(() =>
                      {
                        statusLabel.Content = "";
                      }
                    ));

                    // Cleared so that details of a previously probed device cannot be used;
                    // GetConnectedDeviceDetails sets it again when a record exists.
                    ConnectedDeviceDetails = null;
                    
                    if (newProductInfo != null)
                    {

                      // The port that returned product info becomes the saved default and is
                      // locked below, so later searches try only it until the lock is released.
                      if (conf.IsSerial)
                      {
                        if (defaultCom != conf.SerialPort.PortName.ToUpper())
                        {
                          ConfigurationMethods.SaveSettings("DefaultComPortName", conf.SerialPort.PortName.ToUpper());
                          defaultCom = conf.SerialPort.PortName.ToUpper();
                        }
                      }
                      else
                      {
                        if (defaultCom != "192.168.4.1")
                        {
                          ConfigurationMethods.SaveSettings("DefaultComPortName", "192.168.4.1");
                          defaultCom = "192.168.4.1";
                        }
                      }


                      if (!COMLocked)
                      {
                        ConfigurationMethods.SaveSettings("LockCOMPort", "true");
                        COMLocked = true;
                      }

                      // Example: SoftwareVersion 2 and ProtocolVersion 5 give "2.5" and 2.5, which
                      // must equal ReleaseVersion parsed the same way or the device is rejected.
                      var newProductVersion = Convert.ToDouble(newProductInfo.SoftwareVersion.ToString() + "." + newProductInfo.ProtocolVersion.ToString());
                      if (newProductVersion != Convert.ToDouble(ReleaseVersion))
                      {
                        this.Dispatcher.Invoke((System.Action)(() =>
                        {
                          MessageBox.Show(Application.Current.MainWindow, "The software V" + ReleaseVersion + " is not compatible with the firmware V" + newProductVersion.ToString("N1") + ". Please open the correct software version. The version can be downloaded from our website.", "Software/Device versions incompatible", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }));
                        // Setting the break flag and continuing makes the port check above stop
                        // the scan; connectionFactory stays null and the next pass tears down.
                        BreakOutOfConnectionLoop = true;

                        SetConnectionImage("disconnected");
                        conf.Disconnect();
                        continue;
                      }

                      // With resetComs false, the lock release above cannot happen until resetComs
                      // is set again.
                      resetComs = false;
                      activatorMapLoaded = false;
                      // The table kept from an earlier device is dropped; an opened map waits for the upload/download dialog.
                      if (!isMapOpenedOffline)
                      {
                        // Kept when a map is opened offline, so StartFlashWrite finds a table and
                        // does not read the device's own one.
                        SetupTableData = null;
                      }

                      GetConnectedDeviceDetails(newProductInfo.CalculatedSerialNo, newProductInfo.CalculatedBoardSerialNo, newProductInfo.CalculatedHardwareReleaseID, true);

                      if (ConnectedDeviceDetails != null)
                      {
                        if (ConnectedDeviceDetails.DeviceStatusTypeID == (int)DeviceStatus.BlackListed)
                        {
                          this.Dispatcher.Invoke((System.Action)(() =>
                          {
                            System.Windows.MessageBox.Show("The device is blacklisted. Perform blacklist operation here if the values is not yet blanked out. Set red label to indicate the device is BL");
                          }));
                          // A blacklisted device is not opened: the search ends as on a version mismatch.
                          BreakOutOfConnectionLoop = true;
                          SetConnectionImage("disconnected");
                          conf.Disconnect();
                          continue;
                        }
                        else if (ConnectedDeviceDetails.ForceAllowClassification)
                        {
                          // Forced classification keeps the connection, marks it live and starts
                          // the classification write on the UI thread; the break ends the scan and
                          // later passes poll in connected mode, idling while the write holds the
                          // pause.
                          connectionFactory = conf;
                          this.ProductInfo = newProductInfo;
                          DeviceConnectionLive = true;
                          StartDeviceClassification();
                          break;
                        }

                        // Branches that open the full screen: the device's own customer code and
                        // its record's type code are both allowed; or branding can rebrand, both
                        // customer bytes are 255 and the type code is allowed; or the type code
                        // alone is allowed. When none matches, control falls through to the
                        // info-only open below.
                        if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode(newProductInfo.CalculatedCustomerCode, ApplicationBranding.CustomerCode))
                        {
                          if (ConnectedDeviceDetails == null)
                          {
                            connectionFactory = conf;
                            Dispatcher.Invoke((Action)(() =>
                            {
                              // Runs on the UI thread and sets DeviceConnectionLive there; false
                              // asks for the full screen rather than device info only.
                              ContinueDeviceManagerOpen(newProductInfo, false);
                            }));
                            break;
                          }

                          if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                          {
                            connectionFactory = conf;
                            if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification)
                            {
                              ProductInfo = newProductInfo;
                              StartDeviceClassification();
                              break;
                            }
                            Dispatcher.Invoke((Action)(() =>
                            {
                              ContinueDeviceManagerOpen(newProductInfo, false);
                            }));
                            break;
                          }
                        }
                        else if (ApplicationBranding.CanRebrand && newProductInfo.CustomerLowByte == 255 && newProductInfo.CustomerHighByte == 255)
                        {
                          if (ConnectedDeviceDetails != null && SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                          {
                            connectionFactory = conf;
                            if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification)
                            {
                              ProductInfo = newProductInfo;
                              StartDeviceClassification();
                              break;
                            }
                            Dispatcher.Invoke((Action)(() =>
                            {
                              ContinueDeviceManagerOpen(newProductInfo, false);
                            }));
                            break;
                          }
                        }
                        else if (ConnectedDeviceDetails != null)
                        {
                          if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                          {
                            connectionFactory = conf;
                            if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification)
                            {
                              ProductInfo = newProductInfo;
                              StartDeviceClassification();
                              break;
                            }
                            Dispatcher.Invoke((Action)(() =>
                            {
                              ContinueDeviceManagerOpen(newProductInfo, false);
                            }));
                            break;
                          }
                        }

                        // Fallback for a known device that failed the customer checks: the
                        // connection is kept but the screen opens with device info only.
                        connectionFactory = conf;
                        ProductInfo = newProductInfo;
                        Dispatcher.Invoke((Action)(() =>
                        {
                          ContinueDeviceManagerOpen(newProductInfo, true);
                        }));
                        break;
                      }
                      else
                      {
                        //If member == VT && 251 start the below section and indicate auto add device

                        if (SessionMember != null && SessionMember.MemberTypeID == (int)MemberType.VehicleTunerAdmin && SessionMember.CompanyID == 1 && newProductInfo.FirmwareProgramNo == 251)
                        {
                          connectionFactory = conf;
                          this.ProductInfo = newProductInfo;
                          DeviceConnectionLive = true;
                          PerformAddDevice();
                          break;
                        }
                        else
                        {
                          
                          // ############################This method will set device connection live true
                          connectionFactory = conf;
                          ProductInfo = newProductInfo;
                          Dispatcher.Invoke((Action)(() =>
                          {
                            // Any other unknown device opens with device info only.
                            ContinueDeviceManagerOpen(newProductInfo, true);
                          }));
                          break;
                        }
                      }
                      
                    }
                    // Reached only when product info was null, because every path with product
                    // info breaks or continues above; the probe connection is closed before the
                    // next port.
                    if (conf != null)
                    {
                      conf.Disconnect();
                    }
                  }
                  else
                  {
                    // If serial connection was not possible, close it
                    SetConnectionImage("disconnected");

                    if (conf != null)
                      conf.Disconnect();

                      System.Threading.Thread.Sleep(200);
                  }
                }
                // Pause between complete scans of the port list.
                System.Threading.Thread.Sleep(200);
              }
              else //Device is already connected and on screen.
              {
                // Polling starts only after LoadCompleted is set; before that, connected passes do
                // nothing.
                if (LoadCompleted)
                {
                  byte[] productData = connectionFactory.ReadRealTimeTable(15);

                  // Empty reads use up PollCounter. Example: with MaxPollErrorCount 3, three
                  // failed reads each decrement it and reopen the port, and the fourth drops the
                  // connection and sets connectionFactory to null so the next pass searches again.
                  if (productData == null || productData.Length == 0)
                  {
                    if (PollCounter <= 0)
                    {
                      this.Dispatcher.Invoke((System.Action)(() =>
                      {
                        DeviceConnectionLive = false;
                        ResetRealtimeValues();
                        ClearControlsToDefaults();
                        SetConnectionImage("disconnected");
                        connectionStatusLabel.Content = "Connection lost!";
                      }
                      ));

                      if (connectionFactory != null)
                      {
                        connectionFactory.Disconnect();
                      }
                      connectionFactory = null;
                    }
                    else
                    {
                      PollCounter--;
                      System.Threading.Thread.Sleep(1);
                      if (connectionFactory != null)
                      {
                        try
                        {
                          // A failed reopen is ignored; the next pass reads again and counts down
                          // further.
                          connectionFactory.Reopen();
                        }
                        catch
                        {
                        }

                      }
                    }
                  }
                  else if (!this.isMapOpenedOffline)
                  {
                    // While a map is opened offline, successful reads only update this time: no
                    // queued command is sent and no real-time data is processed.
                    lastActiveConnectionTime = DateTime.Now;
                    // The tab is a UI element, so its visibility is read through the Dispatcher;
                    // the poll budget is refilled on a good read only while the tab is visible.
                    if (this.Dispatcher.Invoke(() => testerTabPage.Visibility) == System.Windows.Visibility.Visible)
                    {
                      PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));

                      if (commands == null)
                      {
                        commands = new List<Command>();
                      }

                      // At most one command is sent per pass and commands take priority: while any
                      // are queued, the real-time data just read is not processed.
                      if (commands.Count > 0)
                      {
                        Command cmd = commands[0];
                        if (cmd.Type == CommandType.FlashWrite)
                        {
                          this.Dispatcher.Invoke((System.Action)(() =>
                          {
                            statusLabel.Content = "Saving...";
                          }
                          ));
                          
                        }

                        byte[] response = connectionFactory.WriteToSerial(cmd, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
                        // The device acknowledges by echoing the first byte of the command data as
                        // the first response byte.
                        if (response != null && response.Length > 0 && response[0] == commands[0].CommandData[0])
                        {
                          if (cmd.Type == CommandType.FlashWrite)
                          {
                            this.Dispatcher.Invoke((System.Action)(() =>
                            {
                              statusLabel.Content = "Save was successful!";
                            }
                            ));

                            SetConnectionImage("connected");
                          }
                          else
                          {
                            SetConnectionImage("pending");
                          }
                          // Removed only after the acknowledgement, so a failed non-flash command
                          // can be requeued below.
                          commands.RemoveAt(0);

                        }
                        else
                        {
                          // A failed flash write is dropped and not retried; the user has to save
                          // again.
                          if (cmd.Type == CommandType.FlashWrite)
                          {
                            commands.RemoveAt(0);
                            this.Dispatcher.Invoke((System.Action)(() =>
                            {
                              statusLabel.Content = "Save was not successful. Please try again.";
                            }
                            ));
                          }
                          else
                          {
                            SetConnectionImage("connected");
                            this.Dispatcher.Invoke((System.Action)(() =>
                            {
                              statusLabel.Content = "Write was not successful. Retrying...";
                            }
                            ));

                            //Keep the command in to try writing again
                            commands.RemoveAt(0);
                            // Once Tries goes over 10, the whole queue is discarded and the break
                            // flag makes the next pass disconnect.
                            cmd.Tries++;
                            if (cmd.Tries > 10)
                            {
                              commands = new List<Command>();
                              BreakOutOfConnectionLoop = true;

                              ResetRealtimeValues();
                              SetConnectionImage("disconnected");
                              Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                              (System.Action)(() =>
                                              {
                                                MessageBox.Show(Application.Current.MainWindow, "The write operation to the device was not successful after 10 tries. The device will now be disconnected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                                              }));
                            }
                            else
                            {
                              Thread.Sleep(200);
                              // Re-added at the end of the queue after a 200 ms wait, so any other
                              // queued commands are sent before the retry.
                              commands.Add(cmd);
                            }
                          }
                        }
                      }
                      else
                      {
                        // Real-time values are processed only when the queue is empty.
                        ProcessRealTimeData(productData);
                      }
                    }
                  }
                }
              }
            }
            else
            {
              Thread.Sleep(200);
            }
          }
          catch
          {
            // The factory is disconnected but not set to null, so the next pass stays in connected
            // mode and its reads count down PollCounter instead of starting a new search.
            if (connectionFactory != null)
            {
              connectionFactory.Disconnect();
            }

            System.Threading.Thread.Sleep(200);
          }
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Opens the device screen; the loop calls it through Dispatcher.Invoke, so it runs on the UI
    /// thread. showOnlyDeviceInfo is passed on to CreateHTMLWebPage.
    /// </summary>
    public void ContinueDeviceManagerOpen(Product newProductInfo, bool showOnlyDeviceInfo)
    {
      try
      {
        fileOpenButton.Visibility = System.Windows.Visibility.Visible;
        fileMenu.Visibility = System.Windows.Visibility.Visible;
        loadStartupMapButton.Visibility = System.Windows.Visibility.Collapsed;

        ProductInfo = newProductInfo;


        DeviceConnectionLive = true;
        // The poll error budget starts full for the new connection.
        PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));

        // Hardware release types are loaded for the branding's customer code before the product
        // details are processed.
        hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode);


        // Called from the UI thread, Invoke runs the delegate at once, so the details, page and
        // access rights are set before this method returns.
        this.Dispatcher.Invoke((Action)(() =>
        {
          this.ProcessProductDetails(ProductInfo);
          CreateHTMLWebPage(showOnlyDeviceInfo);
          SetScreenAccess();

          if (this != null) 
          {
            // Setting and then clearing Topmost brings the maximized window in front of other
            // windows without leaving it on top.
            this.Topmost = true;
            this.WindowState = WindowState.Maximized;
            this.Topmost = false;
          }
        }));

       

      }
      catch (Exception ex)
      {
        TuningFactory.LogError("An error occured processing the device details. Error: " + ex.ToString());
      }
      
    }

    #endregion
    #region Menu Events
    /// <summary>
    /// Passed to the upload/download dialog as its close callback. It sets the break flag and waits
    /// 200 ms so the loop can tear down before the thread is aborted.
    /// </summary>
    public void CloseApplicationConnectionDialog()
    {
      try
      {
        this.BreakOutOfConnectionLoop = true;
        System.Threading.Thread.Sleep(200);
        SetConnectionImage("disconnected");

        if (ConnectionThread != null)
        {
          ConnectionThread.Abort();
          System.Threading.Thread.Sleep(200);
          ConnectionThread = null;
        }
      }
      catch (Exception ex)
      {
        TuningFactory.LogError("An error occured closing the tuning window after the connection was lost. Error: " + ex.ToString());
        MessageBox.Show(Application.Current.MainWindow, "An error occured closing the tuning window after the connection was lost.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
    #endregion
    #region Button Events
    /// <summary>
    /// Opens the modal upload/download dialog with the callbacks below; only one dialog exists at a
    /// time, and ShowDialog inside Invoke keeps the caller waiting until it closes.
    /// </summary>
    public void ShowUploadDownloadConfirm(bool read250, bool mapChanged, bool allowClone)
    {
      try
      {
        // Disable to ensure the download buttons are not active while tester is visible
        if (deviceControllerPanel.IsVisible)
        {
          this.Dispatcher.Invoke((Action)(() =>
          {
            if (ConfirmUpDownDialog != null)
            {
              // Any dialog still open is closed first, so only one instance is tied to
              // ConfirmUpDownDialog.
              ConfirmUpDownDialog.Close();
              ConfirmUpDownDialog = null;
            }

            var readCommandOk = true;
            var writeCommandOk = true;
            var cloneCommandOk = true;

            // For these firmware program numbers the dialog gets read, write and clone all
            // disabled.
            if (this.ProductInfo.FirmwareProgramNo == 247 || this.ProductInfo.FirmwareProgramNo == 248 || this.ProductInfo.FirmwareProgramNo == 251 || this.ProductInfo.FirmwareProgramNo == 252)
            {
              readCommandOk = false;
              writeCommandOk = false;
              cloneCommandOk = false;
            }

            ConfirmUpDownDialog = new UploadDownload(UploadConfirm, DownloadConfirm, CloseApplicationConnectionDialog, CloneDevice, DeviceOnlyGraphsSave,null, ReconnectDeviceAfterMapLoad, read250, ApplicationDataViewModel.Language, mapChanged, allowClone, readCommandOk, writeCommandOk, cloneCommandOk);
            ConfirmUpDownDialog.Owner = this;
            ConfirmUpDownDialog.ShowDialog();


          }));
        }
      }
      catch (Exception ex)
      {
        TuningFactory.LogError("Error occured showing the upload download dialog." + "Error: " + ex.ToString());
      }

    }
    /// <summary>
    /// Reads the device's setup table into the application. The loop is paused and the command
    /// queue emptied, so no queued write is sent during or after the read.
    /// </summary>
    public void UploadConfirm(bool read250, bool mapChanged)
    {
      try
      {
        PauseDeviceConnectionThread = true;
        commands = new List<Command>();

        this.Dispatcher.Invoke((Action)(() =>
        {
          // The image shows connected when read250 or mapChanged is set, otherwise pending.
          if (read250)
          {
            SetConnectionImage("connected");
          }
          else
          {
            if (mapChanged)
            {
              SetConnectionImage("connected");
            }
            else
            {
              SetConnectionImage("pending");
            }
          }


          statusLabel.Content = "Uploading to pc...";
        }));

        if (ProductInfo != null)
        {
          ProcessProductDetails(ProductInfo);
        }

        // The read happens on the calling thread while the loop is paused.
        byte[] response = connectionFactory.ReadSetupDataTable();

        if (response != null && response.Length > 0)
        {
          // A successful read replaces any map opened offline with the device's own data.
          if (isMapOpenedOffline)
          {
            isMapOpenedOffline = false;
          }

          if (deviceControllerPanel.IsVisible)
          {
            this.Dispatcher.Invoke((Action)(() =>
            {
              
              LoadConnectedDeviceDetails(response);
            }));
          }

          ConfirmUpDownDialog = null;
        

         
          this.Dispatcher.Invoke((Action)(() =>
          {
            statusLabel.Content = "Upload to pc complete!";
          }));


        }
        else
        {
          MessageBox.Show(Application.Current.MainWindow, "An error occured loading the new data to the PC. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
      catch (Exception ex)
      {
        TuningFactory.LogError("An error occured uploading the map to the pc. Error: " + ex.ToString());
      }
      // Runs after success, failure or exception alike, so the loop always resumes and the link is
      // marked live.
      DeviceConnectionLive = true;
      PauseDeviceConnectionThread = false;
    }
    /// <summary>
    /// Writes the application's setup table to the device after checking that the connected device
    /// matches ProductInfo and asking when its program number differs or it is locked.
    /// </summary>
    public void DownloadConfirm()
    {
      try
      {
        PauseDeviceConnectionThread = true;
        CommandType cmdType = CommandType.FlashWrite;

        this.Dispatcher.Invoke((Action)(() =>
        {
          statusLabel.Content = "Saving...";
        }));

        if (ProductInfo != null)
        {

          // Product info is read again from the device, so a different device plugged in since the
          // open is caught by the release check.
          var productInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
          var currentProduct = ProductInfo;
          // A release mismatch aborts with no option to continue; each early return clears the
          // pause itself.
          if (productInfo.ProductReleaseID != currentProduct.ProductReleaseID)
          {
            MessageBox.Show(Application.Current.MainWindow, "The product release does not match. Data will not be downloaded to device!", "Product Release", MessageBoxButton.OK, MessageBoxImage.Error);
            PauseDeviceConnectionThread = false;
            return;
          }

          if (productInfo.FirmwareProgramNo != currentProduct.FirmwareProgramNo)
          {
            var messageBoxResult = MessageBox.Show(Application.Current.MainWindow, "The program number differs. Please ensure all settings is correct when you save after the upload is complete. Are you sure you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (messageBoxResult == MessageBoxResult.No)
            {
              PauseDeviceConnectionThread = false;
              return;
            }
          }
          this.ProcessProductDetails(ProductInfo);
        }

        // A null read throws when indexed, and the catch below clears the pause and reports the
        // error.
        byte[] currentData = connectionFactory.ReadSetupDataTable();
        string psw1 = currentData[236].ToString();
        string psw2 = currentData[237].ToString();
        string psw3 = currentData[238].ToString();

        // Each byte becomes its decimal text, so "000" occurs only when all three are zero.
        // Example: 0,0,0 is unlocked; 1,2,3 gives "123" and counts as locked.
        string psw = psw1 + psw2 + psw3;
        if (psw != "000")
        {
          var messageBoxResult = MessageBox.Show(Application.Current.MainWindow, "The device is still locked. If you continue all maps will be overwritten with the uploading map. Are you sure you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning);

          if (messageBoxResult == MessageBoxResult.No)
          {
            PauseDeviceConnectionThread = false;
            return;
          }

          // A locked device, once confirmed, gets a clone write instead of a flash write.
          cmdType = CommandType.CloneWrite;
        }

        loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Visible;

        // FlashWrite runs on a worker thread and clears the pause when it ends, so the pause set
        // above lasts for the whole write.
        BackgroundWorker bw = new BackgroundWorker();
        bw.WorkerReportsProgress = true;
        bw.DoWork += new DoWorkEventHandler(
        delegate (object obj, DoWorkEventArgs e)
        {
          this.FlashWrite(cmdType);
        });

        bw.RunWorkerCompleted += WorkerCompleted;
        bw.RunWorkerAsync();

        SetConnectionImage("connected");
        ConfirmUpDownDialog = null;
      }
      catch (Exception ex)
      {
        PauseDeviceConnectionThread = false;
        TuningFactory.LogError("Error occured uploading the map to the device. Error: " + ex.ToString());
        MessageBox.Show(Application.Current.MainWindow, "An error occured preparing the download to the device. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
    /// <summary>
    /// The upload/download dialog's clone: as DownloadConfirm, with a clone write.
    /// </summary>
    public void CloneDevice()
    {
      // Uses a clone write without the release, program number or lock checks of DownloadConfirm.
      StartFlashWrite(CommandType.CloneWrite, "Cloning...");
      SetConnectionImage("connected");
      ConfirmUpDownDialog = null;
    }

    /// <summary>
    /// Runs on the connection thread: the classification starts on the UI thread.
    /// </summary>
    public void StartDeviceClassification()
    {
      // Invoke makes the connection thread wait until the worker has been started on the UI
      // thread.
      this.Dispatcher.Invoke((Action)DoDeviceClassification);
    }

    public void DoDeviceClassification()
    {
      StartFlashWrite(CommandType.DeviceClassification, "Classifying device...");
    }

    /// <summary>
    /// Runs on the UI thread: pauses the connection thread, shows the wait panel and runs FlashWrite
    /// on a worker, reading the setup table from the device first when none has been read yet.
    /// FlashWrite resumes the connection thread when it ends.
    /// </summary>
    private void StartFlashWrite(CommandType cmdType, string status)
    {
      try
      {
        PauseDeviceConnectionThread = true;
        statusLabel.Content = status;
        loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Visible;

        BackgroundWorker bw = new BackgroundWorker();
        bw.DoWork += new DoWorkEventHandler(
        delegate (object obj, DoWorkEventArgs e)
        {
          // The table is read on the worker only when none is loaded; an opened map's table, kept
          // when the device connected, is written instead of the device's own.
          if (SetupTableData == null && connectionFactory != null)
          {
            SetupTableData = connectionFactory.ReadSetupDataTable();
          }
          this.FlashWrite(cmdType);
        });

        bw.RunWorkerCompleted += WorkerCompleted;
        bw.RunWorkerAsync();
      }
      catch (Exception ex)
      {
        PauseDeviceConnectionThread = false;
        TuningFactory.LogError("Error occured starting the " + cmdType + " write to the device. Error: " + ex.ToString());
      }
    }
    /// <summary>
    /// Runs on a worker thread: writes SetupTableData with the given command type, waits for the
    /// device to answer again, then reloads product details and the setup table into the UI.
    /// </summary>
    public void FlashWrite(CommandType cmdType)
    {
      try
      {
        this.Dispatcher.Invoke((Action)(() =>
        {
          loadingPleaseWaitPanelText.Text = "Saving...";
        }));
        // Set again here, so the loop stays idle during the write even when it is entered
        // directly.
        PauseDeviceConnectionThread = true;

        System.Threading.Thread.Sleep(200);
        // The stored table is parsed, its three password bytes set to zero and rebuilt, so the
        // table written is unlocked.
        SetupTable setupTable = DeviceMethods.ReadSetupTableFromByte(SetupTableData);
        
        setupTable.Password1 = 0;
        setupTable.Password2 = 0;
        setupTable.Password3 = 0;
        byte[] cmdData = DeviceMethods.CreateSetupTableByteArray(setupTable,false);

        Command command = new Command(cmdType, cmdData);
        byte[] response = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

        // Success uses the same echo test as the polling loop.
        if (response != null && response.Length > 0 && response[0] == command.CommandData[0])
        {
          this.Dispatcher.Invoke((Action)(() =>
          {
            loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
            statusLabel.Content = "Save was successful.";
            // Commands queued by the loop are discarded, so they are not sent after the table
            // write.
            commands.Clear();
          }));

          //reload version, on this worker thread so that the window keeps responding
          DateTime expireTime = DateTime.Now.AddMinutes(1);

          // Polls the product table every 250 ms for up to one minute until the device returns
          // data; after the minute the code continues anyway.
          while (DateTime.Now < expireTime)
          {
            byte[] productData = connectionFactory.ReadProductTable();
            if (productData != null && productData.Length > 0)
            {
              break;
            }
            else
            {
              System.Threading.Thread.Sleep(250);
            }
          }

          // An empty read here leads to the error message below instead of a UI reload.
          byte[] deviceNewSetupData = connectionFactory.ReadSetupDataTable();
          this.Dispatcher.Invoke((Action)(() =>
          {
            if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
            {
              this.Dispatcher.Invoke((Action)(() =>
              {
                if (ProductInfo != null)
                {

                  // ProductInfo is read from the device again, so version and program number shown
                  // match the written firmware state.
                  ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                  this.ProcessProductDetails(ProductInfo);
                }

                this.LoadConnectedDeviceDetails(deviceNewSetupData);
                SetScreenAccess();
              }));

              // Success messages depend on the type; flash and clone writes report only when the
              // written map was opened offline.
              if (cmdType == CommandType.DeviceSerialisation)
              {
                MessageBox.Show(Application.Current.MainWindow, "The device was serialised successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
              }
              else if (cmdType == CommandType.DeviceClassification)
              {
                MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
              }
              else if (cmdType == CommandType.FlashWrite && isMapOpenedOffline)
              {
                MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
              }
              else if(cmdType == CommandType.CloneWrite && isMapOpenedOffline)
                {
                MessageBox.Show(Application.Current.MainWindow, "The map was cloned successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
              }

              SetConnectionImage("connected");
            }
            else
            {
              MessageBox.Show(Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            SetConnectionImage("connected");

            // The written map is now on the device, so the offline flag and map path are cleared.
            isMapOpenedOffline = false;
            mapPathDetail = "";
          }
          ));
        }
        else
        {
          // Failure leaves SetupTableData and the offline flag as they were, so the user can retry
          // the same save.
          this.Dispatcher.Invoke((Action)(() =>
          {
            MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again or if this message continues to show, increase the flash write interval time in your settings!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            statusLabel.Content = "Save was not successful. Please try again.";
            SetConnectionImage("pending");
          }
          ));
        }
      }
      catch (Exception ex)
      {
        TuningFactory.LogError("An error occured during a major flash process. Error: " + ex.ToString());
      }

      // Runs after success, failure or exception, so the loop always resumes; any exception is
      // only logged.
      DeviceConnectionLive = true;
      PauseDeviceConnectionThread = false;
    }
    #endregion

  }
}
