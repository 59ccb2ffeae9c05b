// Replacement of the maker's TuningLibrary (not to be had): settings, files and device helpers.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Methods
{
    /// <summary>
    /// Settings live in the program's exe config, under appSettings. They are read from one opened
    /// copy of that config, which SaveSettings keeps current: ConfigurationManager.AppSettings is not
    /// re-read after a save everywhere (under Mono it is not).
    /// </summary>
    public static class ConfigurationMethods
    {
        static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            { "DefaultComPortName", "" }, { "LockCOMPort", "False" }, { "MaxPollErrorCount", "5" },
            { "RememberEmailAddress", "" }, { "MemoryWarningAccepted", "False" }, { "MachineName", "" },
            { "TermsAndConditions", "False" }, { "WindowMaximised", "False" }, { "WindowWidth", "1024" },
            { "WindowHeight", "768" }, { "WindowLocationX", "100" }, { "WindowLocationY", "100" },
            { "LoadingIndicatorColor", "0,120,215" }, { "BluetoothDevice", "False" }, { "BluetoothDeviceDelay", "20" },
            { "Language", "English" }, { "MapPath", "" }, { "FirmwarePath", "" },
        };

        static readonly object settingsLock = new object();
        static Configuration settings;

        /// <summary>Adds each setting the program reads that the config lacks; the caller saves it.</summary>
        public static void CreateSharedSettings(Configuration config, int customerCode)
        {
            lock (settingsLock)
            {
                settings = config;
                foreach (var setting in Defaults.Where(d => config.AppSettings.Settings[d.Key] == null))
                {
                    config.AppSettings.Settings.Add(setting.Key, setting.Value);
                }
            }
        }

        /// <summary>The saved text, or the type's default ("" for a string) when the key is missing.</summary>
        public static string RetrieveSettings(string key, TypeCode typeCode)
        {
            KeyValueConfigurationElement setting;
            lock (settingsLock)
            {
                setting = Settings.AppSettings.Settings[key];
            }
            if (setting != null) return setting.Value;
            return typeCode == TypeCode.String ? "" : Convert.ToString(Convert.ChangeType(0, typeCode), CultureInfo.InvariantCulture);
        }

        public static void SaveSettings(string key, string value)
        {
            lock (settingsLock)
            {
                if (Settings.AppSettings.Settings[key] == null) Settings.AppSettings.Settings.Add(key, value);
                else Settings.AppSettings.Settings[key].Value = value;
                Settings.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(Settings.AppSettings.SectionInformation.Name);
            }
        }

        static Configuration Settings
        {
            get { return settings ?? (settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)); }
        }
    }

    public static class GlobalMethods
    {
        /// <summary>A map file holds the setup table as it is.</summary>
        public static byte[] ReadSetupDataFromFile(string path)
        {
            return File.ReadAllBytes(path);
        }
    }

    /// <summary>
    /// The product table, as the device sends it (byte index: value):
    ///   0-3 device serial number 0..3      4-7 board serial number 0..3   8 hardware release
    ///   9 product release    10 software version    11 protocol version   12 firmware program no
    ///   13 firmware version  14 firmware number lock 15 firmware type lock 16 credits
    ///   17 device hardware status  18 device features (bit 0: bootloader present)
    ///   19 customer code low byte  20 customer code high byte  21-36 firmware name (ASCII)
    /// </summary>
    public static partial class SharedDeviceMethods
    {
        public const int ProductTableLength = 37;

        public static byte[] ReadProductInfoData(ConnectionFactory connection)
        {
            return connection.ReadProductTable();
        }

        /// <summary>The decoded table, or null when the data is missing or too short.</summary>
        public static Product ReadProductInfoDataFromByteArray(byte[] data)
        {
            if (data == null || data.Length < ProductTableLength) return null;
            return new Product
            {
                DeviceSerialNumber0 = data[0], DeviceSerialNumber1 = data[1], DeviceSerialNumber2 = data[2], DeviceSerialNumber3 = data[3],
                BoardSerialNumber0 = data[4], BoardSerialNumber1 = data[5], BoardSerialNumber2 = data[6], BoardSerialNumber3 = data[7],
                HardwareRelease = data[8], ProductReleaseID = data[9], SoftwareVersion = data[10], ProtocolVersion = data[11],
                FirmwareProgramNo = data[12], FirmwareVersion = data[13], FirmwareNumberLocked = data[14], FirmwareTypeLocked = data[15],
                Credits = data[16], DeviceHardwareStatus = data[17], DeviceFeatures = data[18],
                CustomerLowByte = data[19], CustomerHighByte = data[20],
                FirmwareName = Encoding.ASCII.GetString(data, 21, 16).TrimEnd('\0'),
            };
        }

        public static bool GetBit(int value, int bit)
        {
            return (value >> bit & 1) == 1;
        }

        public static bool IsDeviceAllowedForCustomerCode(int deviceCustomerCode, int customerCode)
        {
            return deviceCustomerCode == customerCode;
        }

        /// <summary>
        /// The portal's record of the device, or null when it has none or cannot be reached. The
        /// connection thread asks again and again, so its failures are not logged.
        /// </summary>
        public static DeviceDetails GetPortalDetails(string portalURL, string serialNo, string boardSerialNo, int hardwareReleaseTypeID, string apiKey, string authKey, bool isConnectionThread)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", apiKey);
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + authKey);
                    string query = JsonConvert.SerializeObject(new { serialNo, boardSerialNo, hardwareReleaseTypeID });
                    return JsonConvert.DeserializeObject<DeviceDetails>(client.UploadString(new Uri(portalURL + "/softwarecontroller/getDeviceDetails"), "POST", query));
                }
            }
            catch (Exception ex)
            {
                if (!isConnectionThread) TuningFactory.LogError("The device details could not be read from the portal. Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>The picture of the device; the library has one placeholder for every release.</summary>
        public static void SetDeviceImage(int customerCode, int hardwareReleaseID, Image image, int productReleaseID)
        {
            image.Source = Picture("Device.png");
        }

        public static ImageSource GetTunerImage(int customerCode)
        {
            return Picture("Tuner.png");
        }

        public static ImageSource GetTunerIcon(int customerCode)
        {
            return Picture("Tuner.png");
        }

        static ImageSource Picture(string name)
        {
            return BitmapFrame.Create(new Uri("pack://application:,,,/TuningLibrary;component/Resources/" + name));
        }

        /// <summary>
        /// The entries of an HTML directory listing: its folders as "/Name" when folders is true,
        /// else its files as "Name". Null when the listing cannot be read.
        /// </summary>
        public static List<string> ListDirectoryFolders(string url, bool folders)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    var names = new List<string>();
                    foreach (Match link in Regex.Matches(client.DownloadString(url), "href=\"([^\"?]+)\"", RegexOptions.IgnoreCase))
                    {
                        string href = WebUtility.HtmlDecode(Uri.UnescapeDataString(link.Groups[1].Value));
                        string name = href.TrimEnd('/').Split('/').Last();
                        bool isFolder = href.EndsWith("/");
                        if (name != "" && name != ".." && isFolder == folders) names.Add(isFolder ? "/" + name : name);
                    }
                    return names;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("The listing " + url + " could not be read. Error: " + ex.Message);
                return null;
            }
        }
    }
}

namespace TuningLibrary.BL.Factories.Tuning
{
    using TuningLibrary.BL.Entities.ComboBoxBindItem;

    public static class TuningFactory
    {
        /// <summary>Appends the message, with the time, to ErrorLog.txt in the program's folder.</summary>
        public static void LogError(string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }

        public static List<ComboBoxBindItem> ListHardwareReleaseTypes(int customerCode)
        {
            return Items(15, "Hardware Release 15 (EF)", 16, "Hardware Release 16 (ES)", 18, "Hardware Release 18 (ET)", 19, "Hardware Release 19 (ER)", 23, "Hardware Release 23 (EY)");
        }

        public static List<ComboBoxBindItem> ListProductReleaseTypes(string language)
        {
            return Items(1, "ECU", 2, "TCU", 7, "Bootloader", 13, "Activator");
        }

        public static List<ComboBoxBindItem> ListFirmwareVersionTypes()
        {
            return Items(1, "Release", 2, "Beta");
        }

        static List<ComboBoxBindItem> Items(params object[] idsAndDescriptions)
        {
            var items = new List<ComboBoxBindItem>();
            for (int i = 0; i < idsAndDescriptions.Length; i += 2)
            {
                items.Add(new ComboBoxBindItem { ID = (int)idsAndDescriptions[i], Description = (string)idsAndDescriptions[i + 1] });
            }
            return items;
        }
    }
}
