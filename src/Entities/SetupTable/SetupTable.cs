namespace DeviceManager.WPF.Entities.SetupTable
{
    /// <summary>The device's setup table (2047 bytes), with its three passwords apart.</summary>
    public class SetupTable
    {
        public byte[] Data { get; set; }
        public byte Password1 { get; set; }
        public byte Password2 { get; set; }
        public byte Password3 { get; set; }
    }
}
