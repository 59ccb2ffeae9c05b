using DeviceManager.WPF.Entities.SetupTable;

namespace DeviceManager.WPF.Methods
{
    public static class DeviceMethods
    {
        /// <summary>Where the setup table holds its three passwords.</summary>
        public const int Password1Index = 236, Password2Index = 237, Password3Index = 238;

        /// <summary>The leading command byte of a setup table written to the device.</summary>
        public const byte WriteSetupTableCommand = 251;

        public static SetupTable ReadSetupTableFromByte(byte[] data)
        {
            return new SetupTable { Data = (byte[])data.Clone(), Password1 = data[Password1Index], Password2 = data[Password2Index], Password3 = data[Password3Index] };
        }

        /// <summary>
        /// The table as the device takes it: the command byte, then the table. Without passwords the
        /// three password bytes go as zero.
        /// </summary>
        public static byte[] CreateSetupTableByteArray(SetupTable setupTable, bool includePasswords)
        {
            byte[] bytes = new byte[setupTable.Data.Length + 1];
            bytes[0] = WriteSetupTableCommand;
            setupTable.Data.CopyTo(bytes, 1);
            bytes[Password1Index + 1] = includePasswords ? setupTable.Password1 : (byte)0;
            bytes[Password2Index + 1] = includePasswords ? setupTable.Password2 : (byte)0;
            bytes[Password3Index + 1] = includePasswords ? setupTable.Password3 : (byte)0;
            return bytes;
        }
    }
}
