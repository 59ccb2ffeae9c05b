/*
 * Runs the manufacturer dispatch-group and single-device workflow steps of the main window:
 * dispatching a group of device serial numbers, marking the connected device as received or
 * tested, and writing the setup table back to the device. Each step first shows the wait panel
 * through Dispatcher.Invoke, then starts a BackgroundWorker whose DoWork calls a matching Task or
 * Operation method, with WorkerCompleted attached to RunWorkerCompleted.
 * SendManufacturerDispatchGroupTask and PerformReceiveDeviceTask POST a JSON body to the portal
 * with the apikey and Basic authorization headers, read back a ResponseDTO, and update the UI
 * through Dispatcher.Invoke. Window state such as SessionMember, SessionManGroupData, ProductInfo,
 * dispatchWindow and PauseDeviceConnectionThread is shared between the UI thread and these
 * workers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Factories.ConnectionFactory;
using System.IO.Ports;
using System.Windows.Threading;
using DeviceManager.WPF.Entities.SetupTable;
using DeviceManager.WPF.ViewModel;
using DeviceManager.WPF.Methods;
using System.Windows.Interop;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Entities;
using TuningLibrary.BL.Entities.Security;
using System.Security.Cryptography;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.Dynamic;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Printing;
using TuningLibrary.BL.Entities.Product;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Net.Mail;
using System.Web;
using DeviceManager.WPF.Entities.ManufacturerDispatchGroup;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {        
        /// <summary>
        /// Reloads the group data before checking it, so the count and serials used afterwards come
        /// from the latest list. The confirmation opens only when the group has at least one serial
        /// number and the session member is a VehicleTunerAdmin; in every other case the click does
        /// nothing visible.
        /// </summary>
        private void DispatchGroupButton_Click(object sender, RoutedEventArgs e)
        {
            ListManufacturerDispatchGroupData();
            // The null checks come before Count and MemberTypeID so that short-circuit evaluation
            // never dereferences a missing group, serial list or member.
            if (SessionManGroupData != null
                && SessionManGroupData.DeviceSerialNumbers != null
                && SessionManGroupData.DeviceSerialNumbers.Count > 0
                && SessionMember != null
                && SessionMember.MemberTypeID == (int)MemberType.VehicleTunerAdmin)
            {
                string caption = "Confrimation";
                // The count is embedded in the prompt, so a group of 12 serials reads "Total
                // devices: 12", matching the total printed later on the sheet.
                string message = "You are about to dispatch the current group devices to TalvaTra. Please ensure that all devices (Total devices: " + SessionManGroupData.DeviceSerialNumbers.Count.ToString() + ") are present in the box and that the printed sheets corresponds with the devices in the box. Are you sure you want to continue?";
                // SendManufacturerDispatchGroup is handed to the confirmation dialog as its
                // callback.
                Controls.Confirmation.Confirmation con = new Controls.Confirmation.Confirmation(caption, message, SendManufacturerDispatchGroup)
                {
                    Owner = this
                };
                // Kept in a field so the failure branch of SendManufacturerDispatchGroupTask can
                // show this same window again.
                dispatchWindow = con;
                con.ShowDialog();
            }
        }

        /// <summary>
        /// Prints the dispatch sheet first, then marks the group as dispatched on the portal. The
        /// portal is only called after the print dialog is accepted. If the dialog is cancelled or
        /// the sheet fails, the group stays undispatched and the wait panel is hidden.
        /// </summary>
        private void SendManufacturerDispatchGroup()
        {
            try
            {
                // Invoke marshals the wait-panel update onto the UI thread whichever thread runs
                // this method.
                Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Dispatching group...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                System.Windows.Documents.FlowDocument doc = new System.Windows.Documents.FlowDocument();
                // The logo comes from a pack URI into the DeviceManager.WPF assembly resources,
                // not from disk.
                ImageSource imgSrc = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/ReportLogo.png"));

                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = imgSrc;
                // Only the width is fixed; the Image control's default Uniform stretch keeps the
                // logo's aspect ratio for the height.
                img.Width = 250;


                doc.Blocks.Add(new System.Windows.Documents.BlockUIContainer(img));
                doc.Blocks.Add(new Paragraph(new System.Windows.Documents.Run(
                    "The follow device serial numbers must included in this dispatch order to TalvaTra:")));

                // Numbering starts at 1, so serials "A" and "B" print as "1. A" and "2. B".
                int index = 1;
                foreach (string serialNumber in SessionManGroupData.DeviceSerialNumbers)
                {
                    doc.Blocks.Add(new Paragraph(new System.Windows.Documents.Run(index.ToString() + ". " + serialNumber)));
                    index++;
                }

                doc.Blocks.Add(new Paragraph(new System.Windows.Documents.Run("==========================================================================")));
                doc.Blocks.Add(new Paragraph(new System.Windows.Documents.Run("Total Devices: " + SessionManGroupData.DeviceSerialNumbers.Count.ToString())));
                // The sheet records who serialised the devices, using the session member's first
                // and last name.
                doc.Blocks.Add(new Paragraph(new System.Windows.Documents.Run("Member (Serialiser): " + SessionMember.FirstName + " " + SessionMember.LastName)));

                doc.FontFamily = new System.Windows.Media.FontFamily("Calibri");
                doc.TextAlignment = TextAlignment.Left;
                doc.FontSize = 10;
                doc.Name = "FlowDoc";
                doc.PagePadding = new Thickness(25, 25, 25, 25);

                // FlowDocument implements IDocumentPaginatorSource, so this cast yields the
                // paginator used for printing.
                IDocumentPaginatorSource idocument = doc as IDocumentPaginatorSource;

                PrintDialog printDialog = new PrintDialog();
                // ShowDialog returns a nullable bool; only true continues, while false or null
                // both take the warning branch.
                if (printDialog.ShowDialog() == true)
                {
                    //This code will always print on A4 paper
                    printDialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);

                    doc.PagePadding = new Thickness(25, 25, 25, 25);
                    doc.ColumnGap = 0;
                    // Setting ColumnWidth to the printable width with no gap makes the flow
                    // document lay out in one column across the page instead of several narrow
                    // ones.
                    doc.ColumnWidth = printDialog.PrintableAreaWidth;

                    // The portal call below only starts once PrintDocument returns; if printing
                    // throws, control jumps to the catch and no request is sent.
                    printDialog.PrintDocument(idocument.DocumentPaginator, "Printing...");

                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                    backgroundWorker.WorkerReportsProgress = true;

                    // DoWork runs on a thread-pool thread, which is why the task method routes
                    // every UI change through Dispatcher.Invoke.
                    backgroundWorker.DoWork += delegate (object obj, DoWorkEventArgs e)
                    {
                        SendManufacturerDispatchGroupTask();
                    };

                    backgroundWorker.RunWorkerCompleted += WorkerCompleted;
                    backgroundWorker.RunWorkerAsync();
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // The warning also collapses the wait panel shown at the start, since no
                        // worker will run.
                        MessageBox.Show(Application.Current.MainWindow, "The group was not dispatched. Please print the report to dispatch the selected group!", "Warning", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                    }));
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes to the log, while the
                // user only sees a generic message.
                TuningFactory.LogError("An error occured dispatching the device. Error: " + ex.ToString());
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured building or printing the dispatch sheet. The group was not dispatched.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));
            }
        }

        public void SendManufacturerDispatchGroupTask()
        {
            ResponseDTO resultData;
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Json.NET serialises the ExpandoObject as a plain JSON object whose
                    // properties are memberID and softwareDetails.
                    dynamic sendData = new ExpandoObject();
                    sendData.memberID = SessionMember.MemberID;
                    // The version string is built by concatenation, e.g. TunerName "X",
                    // ReleaseVersion "2.1", ChangeSetNo 345 and DevelopmentNo "b" give "X Device
                    // Manager V2.1.345b".
                    sendData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                    string content = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);

                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", appAPIKey);
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                    // UploadString blocks this worker thread until the portal answers; an HTTP
                    // error status raises a WebException that lands in the catch below.
                    var response = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/sendManufacturerDispatchGroup"), "POST", content);

                    resultData = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseDTO>(response);


                    Dispatcher.Invoke(new Action(() =>
                    {
                        // On success the group list is reloaded, the connected device's details
                        // are refetched only if ProductInfo is set, and screen access is
                        // recalculated.
                        if (resultData.Success)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The group was successfully marked as dispatched.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            ListManufacturerDispatchGroupData();
                            if (ProductInfo != null)
                            {
                                GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                            }

                            SetScreenAccess();
                        }
                        else
                        {
                            // Shows again the confirmation window stored in dispatchWindow,
                            // together with the portal's reason text.
                            dispatchWindow.Show();
                            MessageBox.Show(Application.Current.MainWindow, "The was not dispathed successfully. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                // The user sees a generic message; the exception details only go to the log.
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured dispatching the group.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                TuningFactory.LogError("An error occured dispatching the group. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Pauses the device connection, shows the wait panel, and runs
        /// DeviceOnlyGraphsSaveOperation on a BackgroundWorker.
        /// </summary>
        public void DeviceOnlyGraphsSave()
        {
            try
            {
                PauseDeviceConnectionThread = true;
                // The 250 ms sleep runs on the calling thread after the pause flag is raised and
                // before the worker starts.
                Thread.Sleep(250);

                Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Saving device graphs only...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker backgroundWorker = new BackgroundWorker();

                backgroundWorker.DoWork += delegate (object obj, DoWorkEventArgs e)
                {
                    DeviceOnlyGraphsSaveOperation();
                };

                backgroundWorker.RunWorkerCompleted += WorkerCompleted;
                backgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Resetting the flag here keeps a failure while starting the worker from leaving
                // the connection paused.
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError("An error occured during the device only graphs save methods. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the setup table from SetupTableData, sends it as a FlashWrite command over the
        /// serial connection and reports the outcome. PauseDeviceConnectionThread is raised for the
        /// write and lowered on both the normal and the exception path.
        /// </summary>
        public void DeviceOnlyGraphsSaveOperation()
        {
            try
            {
                Dispatcher.Invoke(new Action(() => { loadingPleaseWaitPanelText.Text = "Creating backup file..."; }));

                // When connectionFactory is null the whole body is skipped: the pause flag is not
                // touched and the panel text stays at "Creating backup file...".
                if (connectionFactory != null)
                {
                    PauseDeviceConnectionThread = true;
                    Thread.Sleep(200);

                    Dispatcher.Invoke(new Action(() => { loadingPleaseWaitPanelText.Text = "Saving to device..."; }));

                    // The current SetupTableData bytes are parsed into a SetupTable object so its
                    // fields can be edited before re-serialising.
                    SetupTable setupTable = DeviceMethods.ReadSetupTableFromByte(SetupTableData);

                    // The three password fields are zeroed, so the table written to the device
                    // carries zeros in them.
                    setupTable.Password1 = 0;
                    setupTable.Password2 = 0;
                    setupTable.Password3 = 0;      

                    byte[] dataToSend = DeviceMethods.CreateSetupTableByteArray(setupTable, false);
                    // This overwrite must follow CreateSetupTableByteArray, because it replaces
                    // the first byte of the array that method returns.
                    dataToSend[0] = 246;

                    Command command = new Command(CommandType.FlashWrite, dataToSend);
                    // The Bluetooth flag and delay come from the application view model and are
                    // passed through unchanged to the serial write.
                    byte[] response = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                    // The save counts as successful only if the response is non-null, non-empty
                    // and its first byte equals the first byte of command.CommandData; a null or
                    // empty reply goes to the warning branch.
                    if (response != null && response.Length > 0 && response[0] == command.CommandData[0])
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            statusLabel.Content = "Save was successful.";
                            SetConnectionImage("connected");
                        }));

                        // Pending commands are cleared only after a confirmed write, so a failed
                        // save keeps them.
                        commands.Clear();
                    }
                    else
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            statusLabel.Content = "Save was not successful.";
                            SetConnectionImage("pending");
                        }));
                    }

                    Dispatcher.Invoke(new Action(() => { loadingPleaseWaitPanelText.Text = "Updating display..."; }));

                    Dispatcher.Invoke(new Action(() => { loadingPleaseWaitPanelText.Text = "Completing..."; }));

                    // The flag is lowered only inside the non-null branch; exceptions reach the
                    // reset in the catch instead.
                    PauseDeviceConnectionThread = false;
                }
            }
            catch (Exception ex)
            {
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError("An error occured device only graphs save. Error: " + ex.ToString());
                // Only the exception path collapses the wait panel here.
                Dispatcher.Invoke(new Action(() => { loadingPleaseWaitPanel.Visibility = Visibility.Collapsed; }));
            }
        }

        /// <summary>
        /// Shows the wait panel and runs PerformReceiveDeviceTask on a BackgroundWorker, with
        /// WorkerCompleted attached for the end of the run.
        /// </summary>
        private void PerformReceiveDevice()
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Receiving device...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.WorkerReportsProgress = true;

                backgroundWorker.DoWork += delegate (object obj, DoWorkEventArgs e)
                {
                    PerformReceiveDeviceTask();
                };

                backgroundWorker.RunWorkerCompleted += WorkerCompleted;
                backgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Only errors raised while setting up the worker are caught here; errors inside
                // the task are handled by the task itself.
                TuningFactory.LogError("An error occured receiving the device. Error: " + ex.ToString());
            }
        }

        public void PerformReceiveDeviceTask()
        {
            ResponseDTO resultData;
            try
            {
                using (WebClient client = new WebClient())
                {
                    dynamic sendData = new ExpandoObject();
                    // Unlike the dispatch request, this body also carries the connected device's
                    // DeviceID next to the member ID and software details.
                    sendData.deviceID = ConnectedDeviceDetails.DeviceID;
                    sendData.memberID = SessionMember.MemberID;       
                    sendData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                    string content = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);

                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", appAPIKey);
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                    var response = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/receiveDevice"), "POST", content);

                    resultData = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseDTO>(response);


                    Dispatcher.Invoke(new Action(() =>
                    {
                        // A successful receive shows no message box; it refetches the device
                        // details from ProductInfo and recalculates screen access.
                        if (resultData.Success)
                        {
                            GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                            SetScreenAccess();
                        }
                        else
                        {
                            // The portal's message is appended as the reason, so a failed receive
                            // shows the server's explanation.
                            MessageBox.Show(Application.Current.MainWindow, "The device was not marked as received. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured receiving the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                TuningFactory.LogError("An error occured receiving the device. Error: " + ex.ToString());
            }
        }        

        /// <summary>
        /// Unlike the dispatch button, this click opens the confirmation with no group or
        /// member-type check, passing PerformCompleteTalvaTra as the dialog's callback.
        /// </summary>
        private void talvaTraTestButton_Click(object sender, RoutedEventArgs e)
        {

            string caption = "Confrimation";
            string message = "You are about to mark the device as tested. By doing this you confirm that the device is tested and that all functionality is working. Are you sure you want to continue?";
            Controls.Confirmation.Confirmation con = new Controls.Confirmation.Confirmation(caption, message, PerformCompleteTalvaTra)
            {
                Owner = this
            };
            con.ShowDialog();
        }

        /// <summary>
        /// Follows the same pattern as PerformReceiveDevice: it shows the wait panel, then runs
        /// PerformCompleteTalvaTraTask on a BackgroundWorker with WorkerCompleted attached.
        /// </summary>
        private void PerformCompleteTalvaTra()
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Completing TalvaTra test...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.WorkerReportsProgress = true;

                backgroundWorker.DoWork += delegate (object obj, DoWorkEventArgs e)
                {
                    PerformCompleteTalvaTraTask();
                };

                backgroundWorker.RunWorkerCompleted += WorkerCompleted;
                backgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // A failure while starting the worker is only logged; no message box is shown to
                // the user.
                TuningFactory.LogError("An error occured completing the talvatra test for the device. Error: " + ex.ToString());
            }
        }


    }
}
