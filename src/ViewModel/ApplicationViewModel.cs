/*
 * Serves as the main window's bindable state. Every reading's setter goes through Set, which
 * stores the value and raises PropertyChanged with the property's name, so bound controls refresh
 * on each write. The three settings at the end are plain auto-properties and notify nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DeviceManager.WPF.ViewModel
{
    /// <summary>
    /// The main window's data context: the live values the tester tab shows, and the settings the
    /// device writes and the language dictionaries read.
    /// </summary>
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// All readings are whole numbers except the battery voltage, which is held as a double.
        /// </summary>
        int rpm, speed, map, throttleTPS, lambda, waterTemperature, airTemperature, pot, altitude, fuelPressure, downSwitch, upSwitch, pedalTPS, errorCode;
        double battery;

        public event PropertyChangedEventHandler PropertyChanged;

        public int RPM { get { return rpm; } set { Set(ref rpm, value); } }
        public int Speed { get { return speed; } set { Set(ref speed, value); } }
        public int Map { get { return map; } set { Set(ref map, value); } }
        public int ThrottleTPS { get { return throttleTPS; } set { Set(ref throttleTPS, value); } }
        public int Lambda { get { return lambda; } set { Set(ref lambda, value); } }
        public int WaterTemperature { get { return waterTemperature; } set { Set(ref waterTemperature, value); } }
        public int AirTemperature { get { return airTemperature; } set { Set(ref airTemperature, value); } }
        public int POT { get { return pot; } set { Set(ref pot, value); } }
        public double Battery { get { return battery; } set { Set(ref battery, value); } }
        public int Altitude { get { return altitude; } set { Set(ref altitude, value); } }
        public int FuelPressure { get { return fuelPressure; } set { Set(ref fuelPressure, value); } }
        public int DownSwitch { get { return downSwitch; } set { Set(ref downSwitch, value); } }
        public int UpSwitch { get { return upSwitch; } set { Set(ref upSwitch, value); } }
        public int PedalTPS { get { return pedalTPS; } set { Set(ref pedalTPS, value); } }
        public int ErrorCode { get { return errorCode; } set { Set(ref errorCode, value); } }

        /// <summary>
        /// These raise no PropertyChanged, so a binding to them does not see a later change unless
        /// it is refreshed another way.
        /// </summary>
        public bool BluetoothDevice { get; set; }
        public int BluetoothDeviceDelay { get; set; }
        public string Language { get; set; }

        /// <summary>
        /// PropertyChanged is raised even when the value is unchanged, so writing the same reading
        /// again still refreshes bindings. The propertyName argument is filled in with the calling
        /// property's name; for example, setting RPM raises "RPM".
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            // The null-conditional call skips raising when there are no subscribers, and it reads
            // the delegate only once before invoking it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
