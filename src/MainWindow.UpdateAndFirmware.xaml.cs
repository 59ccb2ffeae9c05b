/*
 * Looks for a newer packaged build of this application in a web directory listing and, once the
 * user confirms and the download completes, copies the running configuration file next to the new
 * executable and ends the process. Also lets the user write a firmware file to the connected
 * device with F9 or Shift+F9. Shift+F9 picks a file and stores it in LastOpenedFirmware, and plain
 * F9 writes that file again. The upload sets PauseDeviceConnectionThread before a background
 * worker writes to the serial link. Its completion handler clears the flag, or the catch block
 * clears it if the worker never starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Windows.Media.Animation;
using System.IO;
using System.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Factories.Tuning;
using TabItem = System.Windows.Controls.TabItem;
using System.Windows.Input;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Diagnostics.Eventing;
using TuningLibrary.BL.Entities.Product;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;
using System.Windows.Media;
using TuningLibrary.BL.Entities.ComboBoxBindItem;
using System.Windows.Controls;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        #region Methods

        /// <summary>
        /// Finds the newest build by listing the brand folders, then the .zip files in this tuner's
        /// folder, and matching the file names against the current ReleaseVersion. When
        /// showMessages is false, every outcome other than an offered update passes silently,
        /// though errors are still logged.
        /// </summary>
        public void CheckForUpdate(Boolean showMessages)
        {
            try
            {
                var rootDirURL = "http://portal.updates.example/Portal/brand/";
                List<String> brandList = SharedDeviceMethods.ListDirectoryFolders(rootDirURL, true);
                if (brandList != null && brandList.Count > 0)
                {
                    // Folder entries are compared with a leading slash, so the tuner name alone
                    // would not match.
                    if (brandList.Contains("/" + ApplicationBranding.TunerName))
                    {
                        List<String> downloadList = SharedDeviceMethods.ListDirectoryFolders(rootDirURL + ApplicationBranding.TunerName, false);
                        // If the listing returned null, the null-conditional call leaves null
                        // here, and the code falls through to the no-updates branch.
                        downloadList = downloadList?.FindAll(x => x.Contains(".zip"));
                        if (downloadList != null && downloadList.Count > 0)
                        {
                            // Only zips built for the same ReleaseVersion are considered, and the
                            // last one in listing order wins.
                            var downloadMatch = downloadList.LastOrDefault(s => s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion));
                            if (downloadMatch != null && downloadMatch.Trim() != "")
                            {
                                // The remaining digits form the change set number. For example,
                                // with TunerName "X" and ReleaseVersion "2.1", the file "X Device
                                // Manager V2.1.345.zip" loses ".zip", then "X Device Manager V",
                                // then "2.1", which leaves ".345". Removing the dot gives "345".
                                var compareMatch = downloadMatch.Replace(".zip", "").Replace(ApplicationBranding.TunerName + " Device Manager V", "").Replace(ReleaseVersion, "").Replace(".", "");
                                // A remainder that is not numeric makes Convert.ToInt32 throw,
                                // which ends in the catch block below. An update is offered only
                                // when the number is strictly greater than ChangeSetNo.
                                if (downloadMatch != null && downloadMatch.Trim() != "" && Convert.ToInt32(compareMatch) > ChangeSetNo)
                                {
                                    // Dispatcher.Invoke runs the prompt and download on the UI
                                    // thread, so callers on other threads can use this method. The
                                    // caller waits until the whole dialog sequence returns.
                                    Dispatcher.Invoke(new Action(() =>
                                    {
                                        if (MessageBox.Show(Application.Current.MainWindow, "There is a newer version available from the web (" + downloadMatch + "). Do you want to download it from the web?", "Download Confrimation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                        {
                                            var url = rootDirURL + ApplicationBranding.TunerName + "/" + downloadMatch;
                                            SolidColorBrush br = new SolidColorBrush();
                                            br.Color = Colors.Green;
                                            var dialog = new TuningLibrary.BL.SharedControls.Download.DownloadDialog(url, downloadMatch, null, downloadMatch, br);
                                            // A true dialog result is taken to mean the file was
                                            // fetched. Cancelling returns to the caller with
                                            // nothing else done.
                                            if (dialog.ShowDialog() == true)
                                            {
                                                // This is the configuration file of the running
                                                // executable, built from its friendly name plus
                                                // ".config".
                                                string currentConfigFile = AppDomain.CurrentDomain.BaseDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName + ".config";
                                                // The <AppName>.exe.config name
                                                string newConfigFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe.config";
                                                // File.Copy without the overwrite flag throws if the
                                                // target exists, so any earlier copy is removed
                                                // first.
                                                if (File.Exists(newConfigFilePath))
                                                {
                                                    File.Delete(newConfigFilePath);
                                                }
                                                File.Copy(currentConfigFile, newConfigFilePath);

                                                MessageBox.Show(Application.Current.MainWindow, "Thank you for downloading the latest version. Your configuration has been saved to the latest version." + Environment.NewLine + Environment.NewLine + " Please open the latest version at: " + AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe)." + Environment.NewLine + Environment.NewLine + "Take Note: If you are using shortcuts, they will have to be recreated from the latest executable!" + Environment.NewLine + Environment.NewLine + "This version will now close.", "Completed", MessageBoxButton.OK, MessageBoxImage.Information);

                                                // Environment.Exit ends the process at once,
                                                // including other threads, without the normal window
                                                // closing sequence.
                                                System.Environment.Exit(1);
                                            }
                                        }
                                    }));
                                }
                                else
                                {
                                    // A same-version zip was found, but its change set is not
                                    // newer than ChangeSetNo.
                                    if (showMessages)
                                    {
                                        System.Windows.MessageBox.Show("Your software is up to date!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                                    }
                                }

                            }
                            else
                            {
                                if (showMessages)
                                {
                                    System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                                }
                            }
                        }
                        else
                        {
                            if (showMessages)
                            {
                                System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                            }
                        }
                    }
                    else
                    {
                        if (showMessages)
                        {
                            System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                        }
                    }
                }
                else
                {
                    
                    if (showMessages)
                    {
                        System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    }
                }

            }
            catch (Exception ex)
            {
                // Network failures from the listings and number-parsing failures both arrive here
                // and are always logged.
                TuningFactory.LogError("An error occured durung the checking for updates process. Error: " + ex.ToString());
                if (showMessages)
                {
                    System.Windows.MessageBox.Show("An error occured durung the checking for updates process. Please try again!", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// As a tunnelling preview handler, this sees keys before the focused control does. It acts
        /// only while a device connection is live and the controller panel is visible.
        /// </summary>
        void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
                // This line unwraps it so the comparisons below see F9.
                Key key = (e.Key == Key.System ? e.SystemKey : e.Key);
                if (DeviceConnectionLive)
                {
                    if (deviceControllerPanel.Visibility == Visibility.Visible)
                    {
                        // The modifier check is an exact equality test, so Ctrl+Shift+F9 does not
                        // open the picker. If a file was already chosen, it falls through to the
                        // plain F9 branch instead.
                        if (key == Key.F9 && Keyboard.Modifiers == ModifierKeys.Shift)
                        {
                            string fileType = "";
                            // The hardware release ID selects the firmware file extension to
                            // filter on. Any ID not listed falls back to the same pattern as 16.
                            switch (ProductInfo.CalculatedHardwareReleaseID)
                            {
                                case 15:
                                    fileType = "*.EFfirm";
                                    break;
                                case 16:
                                    fileType = "*.ESfirm";
                                    break;
                                case 18:
                                    fileType = "*.ETfirm";
                                    break;
                                case 19:
                                    fileType = "*.ERfirm";
                                    break;
                                case 23:
                                    fileType = "*.EYfirm";
                                    break;
                                default:
                                    fileType = "*.ESfirm";
                                    break;
                            }
                            OpenFileDialog openFileDialog = new OpenFileDialog();
                            openFileDialog.Title = "Select a file";
                            // The OpenFileDialog filter takes the form "description|pattern", with
                            // the same pattern shown in the description.
                            openFileDialog.Filter = "Firmware files (" + fileType + ")|" + fileType;
                            openFileDialog.RestoreDirectory = true;

                            string currentFirmwarePath = ConfigurationMethods.RetrieveSettings("FirmwarePath", TypeCode.String);
                            // The saved folder is used only if it still exists. Otherwise, the
                            // dialog opens in its default location.
                            if (currentFirmwarePath != null && currentFirmwarePath.Trim() != "" && Directory.Exists(currentFirmwarePath))
                            {
                                openFileDialog.InitialDirectory = currentFirmwarePath;
                            }
                            if (openFileDialog.ShowDialog() == true)
                            {
                                if (MessageBox.Show(Application.Current.MainWindow, "You are about to write the file (" + openFileDialog.FileName + ") to the connected device." + Environment.NewLine + Environment.NewLine + "PLEASE DO NOT TURN THE POWER OFF UNTIL THE BOOTLOADER IS FINISHED! CLOSE ALL SPITRONICS AND ECU/TCU PROGRAMS THAT MAY INTERFERE WITH THE COMPORT. THEY MAY CORRUPT THE DOWNLOAD ROTINE." + Environment.NewLine + Environment.NewLine + " Are you sure you want to continue?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    // The file and its folder are remembered only after the user
                                    // confirms, so cancelling keeps the previous choice for plain
                                    // F9.
                                    LastOpenedFirmware = openFileDialog.FileName;
                                    ConfigurationMethods.SaveSettings("FirmwarePath", Path.GetDirectoryName(openFileDialog.FileName));
                                    manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);
                                }
                            }
                        }
                        else if (LastOpenedFirmware != null && LastOpenedFirmware.Trim() != "" && key == Key.F9)
                        {
                            // The remembered path may have been moved or deleted since it was
                            // chosen, so it is checked again on each F9.
                            if (File.Exists(LastOpenedFirmware))
                            {
                                manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);
                            }
                            else
                            {
                                MessageBox.Show("The previous selected file does not exists anymore. Please reselect a file and try again!", "No file", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from this handler is logged and swallowed, and the key event
                // carries on as normal.
                TuningFactory.LogError("An error occured on form key press down. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes a firmware file to the connected device (F9, Shift+F9). The connection thread is
        /// paused for the write and resumes after it; when the device restarts, the thread's
        /// lost-connection path finds it again. A silent upload shows no message when it succeeds.
        /// </summary>
        public void manualStartDeviceFirmwareUpload(string fileName, bool silent)
        {
            try
            {
                // The pause flag is set before the worker starts and stays set until its
                // completion handler finishes, so the serial link is not shared during the write.
                PauseDeviceConnectionThread = true;
                loadingPleaseWaitPanelText.Text = "Writing firmware, do not turn the power off...";
                loadingPleaseWaitPanel.Visibility = Visibility.Visible;

                // A BackgroundWorker started from the UI thread raises RunWorkerCompleted on that
                // thread. That is why the handler below can show message boxes directly.
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += (obj, e) =>
                {
                    // This waits 200 ms after the pause flag is set before the serial link is
                    // used.
                    Thread.Sleep(200);
                    // The whole firmware file is read into memory and sent as the payload of one
                    // upload command.
                    Command command = new Command(CommandType.FirmwareUpload, File.ReadAllBytes(fileName));
                    byte[] response = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
                    // The write counts as a success only when the first response byte echoes the
                    // command's first data byte. A null or empty response counts as failure.
                    e.Result = response != null && response.Length > 0 && response[0] == command.CommandData[0];
                };
                worker.RunWorkerCompleted += (obj, e) =>
                {
                    WorkerCompleted(obj, e);
                    // Error is checked first because reading e.Result after DoWork threw would
                    // itself throw.
                    if (e.Error == null && (bool)e.Result)
                    {
                        if (!silent) MessageBox.Show(Application.Current.MainWindow, "The firmware was written to the device. The device restarts now.", "Firmware", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        // Only exceptions are logged. A mismatched or empty response shows the
                        // error box without a log entry.
                        if (e.Error != null) TuningFactory.LogError("An error occured writing the firmware to the device. Error: " + e.Error.ToString());
                        // The failure message appears even for a silent upload.
                        MessageBox.Show(Application.Current.MainWindow, "The firmware was not written to the device. Please try again.", "Firmware", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // The flag is cleared only after any message box is closed, so the connection
                    // thread stays paused while the user reads it.
                    PauseDeviceConnectionThread = false;
                };
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // If setup throws before RunWorkerAsync, no completion handler will run, so the
                // pause flag is cleared here instead.
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError("An error occured starting the firmware upload. Error: " + ex.ToString());
            }
        }

        #endregion
    }
}
