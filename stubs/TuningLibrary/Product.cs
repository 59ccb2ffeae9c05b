// Replacement of the maker's TuningLibrary (not to be had): a device's product table, decoded by
// SharedDeviceMethods.ReadProductInfoDataFromByteArray (the byte layout is written there).
using System.Linq;

namespace TuningLibrary.BL.Entities.Product
{
    public class Product
    {
        public int DeviceSerialNumber0 { get; set; }
        public int DeviceSerialNumber1 { get; set; }
        public int DeviceSerialNumber2 { get; set; }
        public int DeviceSerialNumber3 { get; set; }
        public int BoardSerialNumber0 { get; set; }
        public int BoardSerialNumber1 { get; set; }
        public int BoardSerialNumber2 { get; set; }
        public int BoardSerialNumber3 { get; set; }
        public int HardwareRelease { get; set; }
        public int ProductReleaseID { get; set; }
        public int SoftwareVersion { get; set; }
        public int ProtocolVersion { get; set; }
        public int FirmwareProgramNo { get; set; }
        public int FirmwareVersion { get; set; }
        public int FirmwareNumberLocked { get; set; }
        public int FirmwareTypeLocked { get; set; }
        public int Credits { get; set; }
        public int DeviceHardwareStatus { get; set; }
        public int DeviceFeatures { get; set; }
        public int CustomerLowByte { get; set; }
        public int CustomerHighByte { get; set; }
        public string FirmwareName { get; set; }

        /// <summary>"001 023 004 200" for serial bytes 3..0 of 1, 23, 4, 200; a blank device reads "255 255 255 255".</summary>
        public string CalculatedSerialNo
        {
            get { return string.Join(" ", new[] { DeviceSerialNumber3, DeviceSerialNumber2, DeviceSerialNumber1, DeviceSerialNumber0 }.Select(n => n.ToString().PadLeft(3, '0'))); }
        }

        /// <summary>Two hex digits a byte, byte 3 first: "00 00 00 00" on a board without one.</summary>
        public string CalculatedBoardSerialNo
        {
            get { return string.Join(" ", new[] { BoardSerialNumber3, BoardSerialNumber2, BoardSerialNumber1, BoardSerialNumber0 }.Select(n => n.ToString("X2"))); }
        }

        public int CalculatedHardwareReleaseID
        {
            get { return HardwareRelease; }
        }

        public int CalculatedCustomerCode
        {
            get { return CustomerLowByte + CustomerHighByte * 256; }
        }
    }
}
