// Replacement of the maker's TuningLibrary (not to be had): the settings window.
using System;
using System.Linq;
using System.Windows;
using TuningLibrary.BL.Methods;

namespace TuningLibrary.BL.SharedControls.Settings
{
    /// <summary>
    /// Shows the settings the device manager applies, and Language. The five flags and the sixth and
    /// tenth arguments are for sections of other programs; the device manager passes false and null,
    /// and this replacement has none of those sections.
    /// </summary>
    public partial class Settings : Window
    {
        readonly Action<bool, string> setupUI;

        public Settings(bool showComPortSettings, bool showTuningSettings, bool showGraphSettings, bool showDataLogSettings, bool showAdvancedSettings,
                        Action<string> settingChanged, Action closed, Action<bool, string> setupUI, int customerCode, Window parent, string applicationName)
        {
            InitializeComponent();
            this.setupUI = setupUI;
            Title = applicationName + " settings";
            Closed += (sender, e) => closed();
            languageComboBox.SelectedValue = ConfigurationMethods.RetrieveSettings("Language", TypeCode.String);
            loadingIndicatorColorTextBox.Text = ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String);
            bluetoothDeviceCheckBox.IsChecked = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.Boolean));
            bluetoothDeviceDelayTextBox.Text = ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.Int32);
        }

        void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string[] colour = loadingIndicatorColorTextBox.Text.Split(',');
            if (colour.Length != 3 || !colour.All(part => byte.TryParse(part, out _)))
            {
                MessageBox.Show(this, "The loading indicator colour must be three numbers from 0 to 255, for example 0,120,215.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!int.TryParse(bluetoothDeviceDelayTextBox.Text, out _))
            {
                MessageBox.Show(this, "The Bluetooth write delay must be a whole number of milliseconds.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ConfigurationMethods.SaveSettings("Language", languageComboBox.SelectedValue as string ?? "English");
            ConfigurationMethods.SaveSettings("LoadingIndicatorColor", loadingIndicatorColorTextBox.Text);
            ConfigurationMethods.SaveSettings("BluetoothDevice", (bluetoothDeviceCheckBox.IsChecked == true).ToString());
            ConfigurationMethods.SaveSettings("BluetoothDeviceDelay", bluetoothDeviceDelayTextBox.Text);
            setupUI(true, "");
            Close();
        }
    }
}
