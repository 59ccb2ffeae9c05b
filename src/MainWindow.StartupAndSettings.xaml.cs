/*
 * Runs the startup and settings side of the main device-manager window. The constructor writes
 * shared settings and may warn about low memory, then runs StartApplication either at once or
 * after the terms dialog is accepted. StartApplication restores window placement, applies saved
 * settings and language through SetupUICallback, clears the device fields and starts three
 * background threads: device connection, update check and portal reachability.
 * ProcessProductDetails and ProcessSetupTable turn a product record and setup bytes into display
 * text, and ClearControlsToDefaults empties the same fields. A chosen startup map is downloaded
 * into the StartupMaps folder under a checked path and opened when the download finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using System.Threading;
using DeviceManager.WPF.ViewModel;
using DeviceManager.WPF.Entities.ManufacturerDispatchGroup;
using System.Configuration;
using TuningLibrary.BL.SharedControls.Settings;
using TuningLibrary.BL.Entities.ComboBoxBindItem;
using TuningLibrary.BL.SharedControls.StartupMapsSelection;
using TuningLibrary.BL.SharedControls.UploadDownload;
using System.Net;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Properties
        /// <summary>
        /// Chooses between the two window titles that Window_Loaded builds; when true the title
        /// carries the word Beta.
        /// </summary>
        bool IsBeta = true;

        /// <summary>
        /// Branding for this tuner, built once from the DeviceManager tuner value. Its customer
        /// code, tuner name and portal address feed settings creation, lookups, images, the title
        /// and the internet check.
        /// </summary>
        TuningLibrary.BL.Entities.Branding.Branding ApplicationBranding = new TuningLibrary.BL.Entities.Branding.Branding((short)TuningLibrary.BL.Entities.Enumerations.Tuner.DeviceManager);
        public List<TuningLibrary.BL.Entities.Command.Command> commands = new List<Command>();

        /// <summary>
        /// ReleaseVersion, ChangeSetNo and DevelopmentNo are joined into the window title. With
        /// "1.1", 6 and an empty development number, the title reads "V1.1.6". ReleaseVersion is
        /// also passed to the startup map selection form.
        /// </summary>
        string ReleaseVersion = "1.1";
        int ChangeSetNo = 6;
        string DevelopmentNo = "";

        string appAPIKey = "YOUR_API_KEY";
        string appAuthKey = "YOUR_AUTH_KEY";

        string ReleaseDate = "2024-07-23 18:30:00";

        string mapPathDetail = "";
        string sessionBatchNo = "0";

        DateTime lastActiveConnectionTime = DateTime.Now;

        /// <summary>
        /// Connection state and flags for the device connection loop. In this part, only
        /// DeviceConnectionLive is read, and only by the startup map button to refuse work when no
        /// device is connected.
        /// </summary>
        bool resetComs = true;

        string strBalance = "";

        String messageStr = "";

        string useFirmwareFileName = "";
        /// <summary>
        /// Set by ProcessStartupMapSelectionCallback before the download starts, and read back by
        /// OpenStartupMapFile to rebuild the same local path once the download completes.
        /// </summary>
        string selectedStartupMapFile = "";

        /// <summary>
        /// Disconnected and set to null in Window_Closing when it is not already null.
        /// </summary>
        ConnectionFactory connectionFactory;

        bool PauseDeviceConnectionThread;
        bool BreakOutOfConnectionLoop;
        bool ClosingApplication;
        bool DeviceConnectionLive;
        bool LoadCompleted;
        bool isMapOpenedOffline;
        bool activatorMapLoaded;
        bool showOnlyDeviceInfo;
        int PollCounter;

        Thread ConnectionThread;
        Thread UpdateThread;
        Thread InternetThread;

        /// <summary>
        /// Read by the startup map button, whose ProductReleaseID decides whether an ECU or TCU map
        /// list is offered.
        /// </summary>
        Product ProductInfo;
        Product newProductInfo;
        DeviceDetails ConnectedDeviceDetails;
        Member SessionMember;
        ManufacturerDispatchGroupDeviceManagerDTO SessionManGroupData;
        /// <summary>
        /// Raw setup bytes; ProcessSetupTable shows index 4 as the flash memory size, so it needs
        /// at least five bytes.
        /// </summary>
        byte[] SetupTableData;

        /// <summary>
        /// Taken from the window's DataContext right after InitializeComponent, and holds the
        /// language and Bluetooth settings applied by SetupUICallback.
        /// </summary>
        ApplicationViewModel ApplicationDataViewModel;
        UploadDownload ConfirmUpDownDialog;
        Controls.Login.Login loginWindow;
        /// <summary>
        /// Non-null while the settings dialog is open; MenuItem_Settings_Click opens a new one only
        /// when it is null, and CloseSettingsFormCallback clears it.
        /// </summary>
        TuningLibrary.BL.SharedControls.Settings.Settings SettingsForm;
        Window ConnectionForm;
        Window dispatchWindow;
        string LastOpenedFirmware;
        #endregion

        #region Public Functions
        /// <summary>
        /// Handler for the end of background work; it only hides the loading panel.
        /// Dispatcher.Invoke runs that on the UI thread because the completion may be raised
        /// elsewhere. A failure is logged, not shown.
        /// </summary>
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke( new Action(() =>
                {
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the work completed event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Fills the device information fields from a product record. Lookup lists turn numeric IDs
        /// into descriptions, and the raw number is shown when an ID has no entry. A null product
        /// changes nothing, and any exception is logged while the fields filled so far stay as they
        /// are.
        /// </summary>
        public void ProcessProductDetails(TuningLibrary.BL.Entities.Product.Product product)
        {
            try
            {
                if (product != null)
                {
                    List<ComboBoxBindItem> cbProductReleases = TuningFactory.ListProductReleaseTypes(ApplicationDataViewModel.Language);
                    List<ComboBoxBindItem> cbFirmwareVersions = TuningFactory.ListFirmwareVersionTypes();
                    // The hardware release list depends on the branding customer code, and the
                    // product release list on the current language.
                    List<ComboBoxBindItem> cbHardwareReleases = TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode);

                    deviceSerialNumberTextBox.Text = product.CalculatedSerialNo;
                    boardSerialNumberTextBox.Text = product.CalculatedBoardSerialNo;


                    // The device image is changed only when the hardware release ID is known. An
                    // unknown ID shows the number and keeps the current picture.
                    var hwRelease = cbHardwareReleases.Find(h => h.ID == product.CalculatedHardwareReleaseID);
                    if (hwRelease != null)
                    {
                        hardwareReleaseTextBox.Text = hwRelease.Description;

                        SharedDeviceMethods.SetDeviceImage(ApplicationBranding.CustomerCode, product.CalculatedHardwareReleaseID, devicePictureBox, product.ProductReleaseID);
                    }
                    else hardwareReleaseTextBox.Text = product.CalculatedHardwareReleaseID.ToString();


                    var prodRelease = cbProductReleases.Find(p => p.ID == product.ProductReleaseID);
                    if (prodRelease != null) productReleaseTextBox.Text = prodRelease.Description;
                    else productReleaseTextBox.Text = product.ProductReleaseID.ToString();


                    creditsTextBox.Text = product.Credits.ToString();
                    // A FirmwareNumberLocked of zero or less means no restriction; otherwise the
                    // locking number is shown.
                    if (product.FirmwareNumberLocked > 0) programRestrictionTextBox.Text = "Restricted to firmware type " + product.FirmwareNumberLocked.ToString();
                    else programRestrictionTextBox.Text = "No restrictions";

                    // Maps the locked firmware type to a readable restriction. Values not listed
                    // fall back to the plain number, and zero or less shows no restriction.
                    if (product.FirmwareTypeLocked > 0)
                    {
                        switch (product.FirmwareTypeLocked)
                        {
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.ECU:
                                productNumberTextBox.Text = "Restricted to ECU";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.TCU:
                                productNumberTextBox.Text = "Restricted to TCU";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.CamController:
                                productNumberTextBox.Text = "Restricted to Cam Control";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.ThrottleByWire:
                                productNumberTextBox.Text = "Restricted to Throttle by Wire";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.Simulator:
                                productNumberTextBox.Text = "Restricted to Simulator";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.BoostController:
                                productNumberTextBox.Text = "Restricted to Boost Control";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.VIN_Serializer:
                                productNumberTextBox.Text = "Restricted to Serializer";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.Test:
                                productNumberTextBox.Text = "Restricted to Test Program";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.Recover:
                                productNumberTextBox.Text = "Restricted to Recover Program";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.WiFi:
                                productNumberTextBox.Text = "Restricted to WiFi Module";
                                break;
                            case (int)TuningLibrary.BL.Entities.Enumerations.ProductType.BodyComputer:
                                productNumberTextBox.Text = "Restricted to Body Computer";
                                break;
                            default:
                                productNumberTextBox.Text = "Restricted to firmware type " + product.FirmwareTypeLocked.ToString();
                                break;
                        }
                    }
                    else productNumberTextBox.Text = "No restrictions";

                    // Program number with the trimmed firmware name, e.g. FirmwareProgramNo 12 and
                    // name "Base " give "12 (Base)".
                    programNumberTextBox.Text = product.FirmwareProgramNo.ToString() + " (" + product.FirmwareName.Trim() + ")";

                    // Version text is software.protocol, plus the upper-cased firmware version
                    // description when found, e.g. 3, 2 and "beta" give "3.2.BETA"; otherwise just
                    // "3.2".
                    var fwVersion = cbFirmwareVersions.Find(f => f.ID == product.FirmwareVersion);
                    if (fwVersion != null) versionTextBox.Text = product.SoftwareVersion + "." + product.ProtocolVersion + "." + fwVersion.Description.ToUpper();
                    else versionTextBox.Text = product.SoftwareVersion + "." + product.ProtocolVersion;

                    brandCodeTextBox.Text = product.CalculatedCustomerCode.ToString();

                    // Unknown, ManufactureProcess and the raw value 255 all show as Manufacture
                    // Process. Any other unlisted status hits the empty default and leaves the
                    // previous text in place.
                    switch (product.DeviceHardwareStatus)
                    {
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.Unknown:
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.ManufactureProcess:
                        case 255:
                            deviceHardwareStatusTextBox.Text = "Manufacture Process";
                            break;
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.ManufactureDispatch:
                            deviceHardwareStatusTextBox.Text = "Manufacture Dispatch";
                            break;
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.TalvatraReceived:
                            deviceHardwareStatusTextBox.Text = "TalvaTra Received";
                            break;
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.TalvatraDispatch:
                            deviceHardwareStatusTextBox.Text = "TalvaTra Dispatch";
                            break;
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.DealerReceived:
                            deviceHardwareStatusTextBox.Text = "Dealer Received";
                            break;
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.Dispatched:
                            deviceHardwareStatusTextBox.Text = "Dispatched";
                            break;
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.Active:
                            deviceHardwareStatusTextBox.Text = "Active";
                            break;
                        case (int)TuningLibrary.BL.Entities.Enumerations.DeviceHardwareStatus.Blacklisted:
                            deviceHardwareStatusTextBox.Text = "Blacklisted";
                            break;
                        default:
                            break;
                    }

                    // Bit 0 of DeviceFeatures tells whether a bootloader is present. The label
                    // stays hidden until a product is processed, and ClearControlsToDefaults
                    // collapses it again.
                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceFeatures, 0)) == 0) bootloaderLabel.Content = "Bootloader not present";
                    else bootloaderLabel.Content = "Bootloader present";
                    bootloaderLabel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured processing harware release data. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Shows the flash memory size from the setup table. A null or too-short table throws
        /// inside the try and is only logged.
        /// </summary>
        public void ProcessSetupTable()
        {
            try
            {
                //0 = CurrentFlashBatchID, 1 = UnitFlashCost, 2 = Requested Credit Zero Percentage Used, 3 = Requested Credit Hundread Percentage Used, 4 = FlashMemorySize
                flashMemoryTextBox.Text = SetupTableData[4].ToString();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured applying setup data to UI. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Empties the device fields that ProcessProductDetails and ProcessSetupTable fill, and shows
        /// again every live-data panel that a limit table collapsed.
        /// </summary>
        public void ClearControlsToDefaults()
        {
            foreach (TextBox textBox in new[] { deviceSerialNumberTextBox, boardSerialNumberTextBox, hardwareReleaseTextBox, productReleaseTextBox, creditsTextBox, programRestrictionTextBox,
                                                productNumberTextBox, programNumberTextBox, versionTextBox, brandCodeTextBox, deviceHardwareStatusTextBox, flashMemoryTextBox })
            {
                textBox.Text = "";
            }
            bootloaderLabel.Visibility = Visibility.Collapsed;

            foreach (StackPanel panel in new[] { rpmDigitalPanel, speedDigitalPanel, mapDigitalPanel, throttleTPSDigitalPanel, lambdaDigitalPanel, waterTemperatureDigitalPanel, airTemperatureDigitalPanel,
                                                 potDigitalPanel, batteryDigitalPanel, altitudeDigitalPanel, fuelPressureDigitalPanel, downSwitchDigitalPanel, upSwitchDigitalPanel, pedalTPSDigitalPanel, errorCodeDigitalPanel })
            {
                panel.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region Window Methods
        /// <summary>
        /// Opens the release notes as a modeless window, so several can be open at once.
        /// </summary>
        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Controls.ReleaseNotes.ReleaseNotes ReleaseNoteDisplay = new Controls.ReleaseNotes.ReleaseNotes();
                ReleaseNoteDisplay.Show();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the menu about click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Opens settings as a modal dialog owned by this window, passing callbacks for closing and
        /// for applying changed settings. The null check keeps a second settings window from
        /// opening while one exists.
        /// </summary>
        private void MenuItem_Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SettingsForm == null)
                {
                    SettingsForm = new TuningLibrary.BL.SharedControls.Settings.Settings(false, false, false, false, false,
                                                                                          null, new Action(CloseSettingsFormCallback), new Action<bool, string>(SetupUICallback), ApplicationBranding.CustomerCode, null, "DeviceManager");
                    SettingsForm.Owner = this;
                    SettingsForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the settings window. Error: " + ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the settings window.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Called by the settings form when it closes, so that the next menu click can build a new
        /// form.
        /// </summary>
        public void CloseSettingsFormCallback()
        {
            SettingsForm = null;
        }


        /// <summary>
        /// Applies saved settings to the UI and view model. With bindAll it loads the language,
        /// loading colour and both Bluetooth values, then returns. Otherwise it applies only the
        /// named setting, and unknown names do nothing. A malformed value throws a conversion error
        /// that is caught and logged, which leaves the earlier value in place.
        /// </summary>
        public void SetupUICallback(bool bindAll, string propertyName)
        {
            try
            {
                if (bindAll)
                {
                    SetLanguageDictionary();

                    // LoadingIndicatorColor is an "R,G,B" string with each part 0 to 255, e.g.
                    // "0,120,215" gives Color.FromRgb(0, 120, 215). A part above 255 or missing
                    // makes the conversion throw.
                    waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(

                        Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).Split(',')[0]),
                        Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).Split(',')[1]),
                        Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).Split(',')[2])
                        ));

                    // BluetoothDevice must read "True" or "False", and BluetoothDeviceDelay must
                    // be an integer string.
                    ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                    ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());

                    // Returning here skips the per-property switch, since every value has just
                    // been applied.
                    return;
                }
                switch (propertyName)
                {
                    case "LoadingIndicatorColor":

                        waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(

                        Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).Split(',')[0]),
                        Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).Split(',')[1]),
                        Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).Split(',')[2])
                        ));
                        break;
                    case "BluetoothDevice":
                        ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                        break;
                    case "BluetoothDeviceDelay":
                        ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Starts startup map loading. It needs a live device connection and a product release ID
        /// of 1 (ECU) or 2 (TCU); every other case shows a warning and stops.
        /// </summary>
        private void loadStartupMapButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(!DeviceConnectionLive)
                {
                    MessageBox.Show(Application.Current.MainWindow, "No device is currently connected. Please connect and try again!", "No Device", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (ProductInfo != null && (ProductInfo.ProductReleaseID == 1 || ProductInfo.ProductReleaseID == 2))
                {
                    string productType = "ECU";
                    switch (ProductInfo.ProductReleaseID)
                    {
                        case 1:
                            productType = "ECU";
                            break;
                        case 2:
                            productType = "TCU";
                            break;
                    }

                    // The selection form receives the tuner name, the product type and the release
                    // version, and reports the chosen file through
                    // ProcessStartupMapSelectionCallback. It is shown modelessly by setting
                    // Visibility.
                    StartupMapsSelection StartupMapsSelectionForm = new StartupMapsSelection(ApplicationBranding.TunerName, productType, ReleaseVersion,
                                                                                  new Action<string, string>(ProcessStartupMapSelectionCallback));
                    StartupMapsSelectionForm.Owner = this;
                    StartupMapsSelectionForm.Visibility = Visibility.Visible;
                }
                else
                {
                    MessageBox.Show(Application.Current.MainWindow, "No startup maps detected the for the connected device!", "No Starup Maps", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the online startup map load click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Called by the selection form with the remote file address and the file name. It shows
        /// the loading panel, checks that the name resolves inside StartupMaps and starts an
        /// asynchronous download there. OpenStartupMapFile then hides the panel and opens the file.
        /// The UI is touched through Dispatcher.Invoke so that this works from any calling thread.
        /// </summary>
        public void ProcessStartupMapSelectionCallback(string filePath, string fileName)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Downloading starup map file...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                string localMapPath = GetStartupMapPath(fileName);
                // A rejected name stops here before any file is deleted or downloaded, and the
                // loading panel is hidden again.
                if (localMapPath == null)
                {
                    TuningFactory.LogError("The startup map file name does not resolve to a file in the startup maps folder: " + fileName);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                    }));
                    return;
                }

                selectedStartupMapFile = fileName;

                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\StartupMaps")) Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"\StartupMaps");

                // An earlier copy with the same name is removed first, so the download writes a
                // new file.
                if (File.Exists(localMapPath)) File.Delete(localMapPath);

                // The WebClient is disposed in OpenStartupMapFile, which receives it as the event
                // sender.
                WebClient myWebClient = new WebClient();
                myWebClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(OpenStartupMapFile);
                myWebClient.DownloadFileAsync(new Uri(filePath), localMapPath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured downloading the startup map file from the web! Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Maps a file name to a full path inside the StartupMaps folder, or returns null. Both
        /// paths are normalized by GetFullPath, and the folder gets exactly one trailing backslash.
        /// That way a sibling folder such as StartupMapsOld cannot pass the prefix test. For
        /// example, "a.map" resolves inside the folder and is returned, while "..\a.map" resolves
        /// to the base folder and gives null. A target equal to the folder itself also gives null.
        /// </summary>
        private static string GetStartupMapPath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            string folder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + @"\StartupMaps").TrimEnd('\\') + "\\";
            string target = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + @"\StartupMaps\" + fileName);
            if (!target.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || target.Length == folder.Length) return null;
            return target;
        }

        /// <summary>
        /// Completion handler for the startup map download. It hides the loading panel, disposes
        /// the WebClient, and on failure or cancellation logs and shows an error. Otherwise it
        /// rebuilds the path from selectedStartupMapFile and passes it to OpenFile.
        /// </summary>
        public void OpenStartupMapFile(object sender, AsyncCompletedEventArgs ec)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));

                ((WebClient)sender).Dispose();
                // A failed or cancelled download leaves no whole file to open.
                if (ec.Error != null || ec.Cancelled)
                {
                    TuningFactory.LogError("The startup map file was not downloaded from the web! Error: " + ec.Error);
                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "An error occured downloading the startup map file from the web!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
                    return;
                }

                string localMapPath = GetStartupMapPath(selectedStartupMapFile);
                if (localMapPath != null) OpenFile(localMapPath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting the opening process for the selected startup map file. Error: " + ex.ToString());
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Sets up configuration, may warn about low memory, builds the UI and then gates startup
        /// on the terms and conditions. An exception here is shown to the user in a message box
        /// rather than logged.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // The invariant culture makes the numeric and boolean conversions of saved
                // settings use '.' as the decimal separator on every machine.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

                System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                // Shared settings are written into the exe configuration, saved, and the
                // appSettings section is refreshed. This must happen before the RetrieveSettings
                // calls below so that they see the new values.
                TuningLibrary.BL.Methods.ConfigurationMethods.CreateSharedSettings(config, ApplicationBranding.CustomerCode);

                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                System.Configuration.ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);

                bool memoryWarning = Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("MemoryWarningAccepted", TypeCode.Boolean));
                var ram = new Microsoft.VisualBasic.Devices.ComputerInfo();
                // Bytes of installed memory are converted to megabytes. For example, 2,147,483,648
                // bytes gives 2048, which is not less than 2048MB and shows no warning.
                ulong physicalMemory = ram.TotalPhysicalMemory / 1024 / 1024;

                // The warning appears at most once, because accepting it saves
                // MemoryWarningAccepted as True.
                if (memoryWarning == false && physicalMemory < 2048)
                {
                    MessageBox.Show(Application.Current.MainWindow, "Please note that your computer has less than 2048MB of memory. Please note that some features might not work properly.", "Low Memory", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("MemoryWarningAccepted", "True");
                }


                // The XAML must be loaded before DataContext can be read as the view model.
                InitializeComponent();
                ApplicationDataViewModel = (ApplicationViewModel)this.DataContext;

                var machineName = Environment.MachineName;
                var machineAcceptedName = ConfigurationMethods.RetrieveSettings("MachineName", TypeCode.String);

                // Terms are asked for when the branding requires them and they were never
                // accepted, or were accepted under a different machine name. The main window stays
                // hidden while the modal terms dialog runs, and the accept callback starts the
                // application.
                if (ApplicationBranding.PromptTermsAndConditions)
                {
                    if (Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("TermsAndConditions",
                                          TypeCode.Boolean)) == false || machineName.Trim() != machineAcceptedName.Trim())
                    {
                        TuningLibrary.BL.SharedControls.TermsAndConditions.TermsAndConditions TermsAndConditionsForm =
                            new TuningLibrary.BL.SharedControls.TermsAndConditions.TermsAndConditions(new Action(AcceptTermsCallback),
                                                                                                      new Action(DeclineTermsCallback), ApplicationBranding.CustomerCode);
                        this.Visibility = Visibility.Hidden;
                        TermsAndConditionsForm.ShowDialog();
                    }
                    else
                    {
                        StartApplication();
                    }
                }
                else
                {
                    StartApplication();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Application.Current.MainWindow, "An error occured starting up the application. Please contact your service provider. Error: " +
                    ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Records the machine name and acceptance, so the constructor's check passes on later
        /// starts on this machine. It then starts the application and shows the window that was
        /// hidden for the dialog.
        /// </summary>
        public void AcceptTermsCallback()
        {
            try
            {
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("MachineName", Environment.MachineName);
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("TermsAndConditions", "True");
                StartApplication();
                this.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Declining ends the process at once with exit code 1.
        /// </summary>
        public void DeclineTermsCallback()
        {
            try
            {
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Restores the window from saved settings, applies settings and language, clears device
        /// fields and starts the background threads. It runs once, from the constructor or from the
        /// terms accept callback. A failure is logged with the inner exception and leaves any later
        /// steps undone.
        /// </summary>
        public void StartApplication()
        {
            try
            {
                // Saved width and height apply only to a normal window; the saved left and top
                // positions are applied in both cases.
                if (Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowMaximised", TypeCode.Boolean)) == false)
                {
                    this.WindowState = WindowState.Normal;
                    this.Width = Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowWidth", TypeCode.Double));
                    this.Height = Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowHeight", TypeCode.Double));
                }
                else
                {
                    this.WindowState = WindowState.Maximized;
                }
                this.Left = Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowLocationX", TypeCode.Double));
                this.Top = Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowLocationY", TypeCode.Double));

                var tunerImage = TuningLibrary.BL.Methods.SharedDeviceMethods.GetTunerImage(ApplicationBranding.CustomerCode);
                this.Icon = TuningLibrary.BL.Methods.SharedDeviceMethods.GetTunerIcon(ApplicationBranding.CustomerCode);
                if (tunerImage != null)
                {
                    devicePictureBox.Source = tunerImage;
                }

                SetScreenAccess();

                // Applies every stored setting, including the language dictionary, before the
                // fields are reset.
                SetupUICallback(true, "");
                ClearControlsToDefaults();

                // All three threads are background threads, so they do not keep the process alive
                // on their own.
                ConnectionThread = new Thread(ConnectionDoWork);
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();

                UpdateThread = new Thread(StartCheckForUpdate);
                UpdateThread.IsBackground = true;
                UpdateThread.Start();

                InternetThread = new Thread(CheckInternetConnection);
                InternetThread.IsBackground = true;
                InternetThread.Start();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting up the application Method. Please contact your service provider. Error: " + ex.Message +
                ". Inner: " + (ex.InnerException != null ? ex.InnerException.ToString() : "") + ". Total: " + ex.ToString());
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The title joins tuner name, version, change set, development number and release
                // date, with "Beta" inserted when IsBeta is true.
                if (IsBeta) this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo + " Beta " + ReleaseDate;
                else this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo + " " + ReleaseDate;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the window loaded event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Saves window placement before closing and disconnects any open device connection. The
        /// field is cleared so that later code finds no connection.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                SaveWindowsSettings();
                if (connectionFactory != null)
                {
                    connectionFactory.Disconnect();
                    connectionFactory = null;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the window closing event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Stores size and position as whole numbers, e.g. a width of 1024.6 is saved as "1025".
        /// The maximised flag is stored separately, so a restart can restore the maximised state.
        /// </summary>
        public void SaveWindowsSettings()
        {
            try
            {
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowWidth", Convert.ToInt32(this.Width).ToString());
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowHeight", Convert.ToInt32(this.Height).ToString());
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowLocationX", Convert.ToInt32(this.Left).ToString());
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowLocationY", Convert.ToInt32(this.Top).ToString());
                if (this.WindowState == WindowState.Maximized) TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowMaximised", "True");
                else TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowMaximised", "False");
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured saving the windows settings. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Environment.Exit ends the whole process, including any threads still running, with exit
        /// code 0.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occired during the window closed event. Error: " + ex.ToString());
            }
        }
        #endregion

        #region Language Methods

        /// <summary>
        /// Reads the Language setting into the view model and merges the matching dictionary into
        /// the window resources. Each call adds another merged dictionary, and in WPF the most
        /// recently added one wins resource lookups. On failure the English dictionary is merged
        /// instead.
        /// </summary>
        public void SetLanguageDictionary()
        {
            try
            {
                ApplicationDataViewModel.Language = TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("Language", TypeCode.String);

                this.Resources.MergedDictionaries.Add(GetLanguageDictionary(ApplicationDataViewModel.Language));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured setting the application language. Default language will be used. Error: " + ex.Message + ". Inner: " + (ex.InnerException != null ? ex.InnerException.ToString() : "")
                    + ". Total: " + ex.ToString());
                ResourceDictionary langRd = new ResourceDictionary();
                langRd.Source = new Uri("..\\content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                this.Resources.MergedDictionaries.Add(langRd);
            }
        }

        /// <summary>
        /// Maps a language name, ignoring case, to its dictionary. Only English and Russian are
        /// known, and any other name gets English. A null name throws inside the try, so the catch
        /// also returns English.
        /// </summary>
        public static ResourceDictionary GetLanguageDictionary(string lang)
        {
            try
            {
                ResourceDictionary langRd = new ResourceDictionary();
                switch (lang.ToLower())
                {
                    case "english":
                        langRd.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;
                    case "russian":
                        langRd.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.Russian.xaml", UriKind.Relative);
                        break;
                    default:
                        langRd.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;
                }
                return langRd;
            }
            catch (Exception ex)
            {

                TuningFactory.LogError("An error occured setting the settings window language. Default language will be used. Error: " + ex.Message + ". Inner: " + (ex.InnerException != null ? ex.InnerException.ToString() : "")
                    + ". Total: " + ex.ToString());
                ResourceDictionary langRd = new ResourceDictionary();
                langRd.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                return langRd;
            }
        }
        #endregion

        #region Update Methods

        /// <summary>
        /// A manual check passes true, while the startup thread passes false through
        /// StartCheckForUpdate.
        /// </summary>
        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            CheckForUpdate(true);
        }

        public void StartCheckForUpdate()
        {
            CheckForUpdate(false);
        }

        /// <summary>
        /// InternetThread's loop: asks the portal every few seconds; while it does not answer, the
        /// status bar says so, and the note is cleared once it answers again.
        /// </summary>
        public void CheckInternetConnection()
        {
            const string noConnectionMessage = "No connection to the portal. Please check your internet connection.";
            while (true)
            {
                // True when the portal returned anything, including an HTTP error response, and
                // false when there was no response at all, such as a DNS or network failure.
                bool portalAnswered;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadString(ApplicationBranding.PortalURL);
                    }
                    portalAnswered = true;
                }
                catch (Exception ex)
                {
                    // An error page is an answer too.
                    WebException webException = ex as WebException;
                    // A WebException with a Response means the server replied with an error
                    // status, so it still counts as reachable.
                    portalAnswered = webException != null && webException.Response != null;
                }

                // The status label is changed on the UI thread. It shows the no-connection message
                // while the portal is unreachable, and clears it only if that exact message is
                // still shown, so other status text is left alone.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (!portalAnswered) statusLabel.Content = noConnectionMessage;
                    else if (noConnectionMessage.Equals(statusLabel.Content)) statusLabel.Content = "";
                }));
                // Waits five seconds between checks. The loop never ends by itself and stops only
                // when the process exits.
                Thread.Sleep(5000);
            }
        }

        #endregion
    }
}
