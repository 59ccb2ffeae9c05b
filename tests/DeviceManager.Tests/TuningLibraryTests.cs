using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Device;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Methods;
using Xunit;

namespace DeviceManager.Tests
{
    public class ProductTableTests
    {
        [Fact]
        public void DecodesSerialsHardwareReleaseAndCustomerCode()
        {
            byte[] table = new byte[SharedDeviceMethods.ProductTableLength];
            // Bytes 0-3 are the device serial, low byte first, which CalculatedSerialNo prints
            // high byte first and padded to three digits; bytes 4-7 are the board serial, printed
            // as hex in the same order; byte 8 is the hardware release.
            new byte[] { 200, 4, 23, 1, 0x0A, 0x0B, 0x0C, 0xFF, 16 }.CopyTo(table, 0);
            // The customer code is the low byte plus the high byte times 256: 0x34 + 0x12 * 256 =
            // 0x1234.
            table[19] = 0x34;
            table[20] = 0x12;

            Product product = SharedDeviceMethods.ReadProductInfoDataFromByteArray(table);

            Assert.Equal("001 023 004 200", product.CalculatedSerialNo);
            Assert.Equal("FF 0C 0B 0A", product.CalculatedBoardSerialNo);
            Assert.Equal(16, product.CalculatedHardwareReleaseID);
            Assert.Equal(0x1234, product.CalculatedCustomerCode);
            // A table of all 255 gives the serial a blank device reports.
            Assert.Equal("255 255 255 255", SharedDeviceMethods.ReadProductInfoDataFromByteArray(Enumerable.Repeat((byte)255, 37).ToArray()).CalculatedSerialNo);
        }

        [Fact]
        public void MissingOrShortDataGivesNoProduct()
        {
            Assert.Null(SharedDeviceMethods.ReadProductInfoDataFromByteArray(null));
            // 36 bytes, one short of the table, give null rather than a read past the end.
            Assert.Null(SharedDeviceMethods.ReadProductInfoDataFromByteArray(new byte[SharedDeviceMethods.ProductTableLength - 1]));
        }
    }

    public class ConnectionFactoryTests
    {
        static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.json");

        static ConnectionFactory ConnectToNewDevice()
        {
            // Port 0 lets the system pick a port, which is then read back from the listener.
            var listener = DeviceStandIn.Load(DataFile).ServeTcp(0);
            return new ConnectionFactory("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        [Fact]
        public void ReadsEachTable()
        {
            ConnectionFactory connection = ConnectToNewDevice();

            Assert.Equal(DeviceStandIn.Load(DataFile).ProductTable, connection.ReadProductTable());
            Assert.Equal(ConnectionFactory.SetupTableLength, connection.ReadSetupDataTable().Length);
            Assert.Equal(15, connection.ReadRealTimeTable(15).Length);
            byte[] limits = connection.ReadLimitTable();
            Assert.Equal(new byte[] { 250, 250, 250 }, limits.Skip(limits.Length - 3));
        }

        [Fact]
        public void WrittenSetupTableIsReadBack()
        {
            ConnectionFactory connection = ConnectToNewDevice();
            // Byte 0 carries 251 ahead of the table, so data is one byte longer than the table,
            // and only the bytes after it are compared with what is read back.
            byte[] data = Enumerable.Range(0, ConnectionFactory.SetupTableLength + 1).Select(i => (byte)i).ToArray();
            data[0] = 251;

            byte[] reply = connection.WriteToSerial(new Command(CommandType.FlashWrite, data), true, 1);

            Assert.Equal(new byte[] { 251 }, reply);
            Assert.Equal(data.Skip(1), connection.ReadSetupDataTable());
            // The same command with false and 0 gives an empty reply instead of the one-byte reply
            // above.
            Assert.Empty(connection.WriteToSerial(new Command(CommandType.FlashWrite, new byte[] { 251, 1 }), false, 0));
        }

        [Fact]
        public void ReadWithoutDeviceGivesNull()
        {
            ConnectionFactory connection = ConnectToNewDevice();
            // After Disconnect a read gives null instead of throwing.
            connection.Disconnect();

            Assert.Null(connection.ReadProductTable());
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SavedValueIsReadBackAndKeptInTheExeConfigAndMissingKeyGivesTypeDefault()
        {
            // A new Guid makes the value differ on each run, so a value left in the config by an
            // earlier run cannot pass the test.
            string path = "/maps/" + Guid.NewGuid();
            ConfigurationMethods.SaveSettings("MapPath", path);

            Assert.Equal(path, ConfigurationMethods.RetrieveSettings("MapPath", TypeCode.String));
            // Opening the exe config again reads the file itself, showing that SaveSettings wrote
            // it and did not only change its own copy.
            Assert.Equal(path, ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["MapPath"].Value);
            // For a missing key, 0 converted to Int32 gives "0", and converted to Boolean gives
            // false, written "False".
            Assert.Equal("0", ConfigurationMethods.RetrieveSettings("NoSuchSetting", TypeCode.Int32));
            Assert.Equal("False", ConfigurationMethods.RetrieveSettings("NoSuchSetting", TypeCode.Boolean));
        }

        [Fact]
        public void SharedSettingsAtStartKeepSavedValuesAndAddTheMissingOnes()
        {
            // Language is saved before the config is opened below, so that opened copy already
            // holds it.
            ConfigurationMethods.SaveSettings("Language", "Russian");

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("MaxPollErrorCount");
            // CreateSharedSettings makes this config the one RetrieveSettings reads, and it adds
            // only the keys the config lacks: Language stays Russian, while the removed
            // MaxPollErrorCount comes back with its default of 5.
            ConfigurationMethods.CreateSharedSettings(config, 1);
            config.Save(ConfigurationSaveMode.Modified);

            Assert.Equal("Russian", ConfigurationMethods.RetrieveSettings("Language", TypeCode.String));
            Assert.Equal("5", ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));
        }
    }
}
