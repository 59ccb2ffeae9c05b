// Replacement of the maker's TuningLibrary (not to be had): the entities the device manager reads.
using System.Collections.Generic;

namespace TuningLibrary.BL.Entities
{
    public static class Enumerations
    {
        public enum Tuner { DeviceManager = 1 }

        public enum ProductType { ECU = 1, TCU, CamController, ThrottleByWire, Simulator, BoostController, VIN_Serializer, Test, Recover, WiFi, BodyComputer }

        public enum DeviceHardwareStatus { Unknown = 0, ManufactureProcess, ManufactureDispatch, TalvatraReceived, TalvatraDispatch, DealerReceived, Dispatched, Active, Blacklisted }
    }
}

namespace TuningLibrary.BL.Entities.Branding
{
    using System.Configuration;

    /// <summary>The one brand this library is built for; the portal's address comes from the appSettings key "PortalURL".</summary>
    public class Branding
    {
        public Branding(short tuner)
        {
            PortalURL = ConfigurationManager.AppSettings["PortalURL"];
        }

        public string TunerName { get { return "TalvaTra"; } }
        public string PortalURL { get; private set; }
        public int CustomerCode { get { return 1; } }
        public string DeviceManagerFileExtensions { get { return "*.a;*.b"; } }
        public bool CanRebrand { get { return true; } }
        public bool AllowStartupMaps { get { return true; } }
        public bool PromptTermsAndConditions { get { return true; } }
    }
}

namespace TuningLibrary.BL.Entities.Command
{
    using TuningLibrary.BL.Enum.Shared;

    public class Command
    {
        public Command(CommandType type, byte[] commandData)
        {
            Type = type;
            CommandData = commandData;
        }

        public CommandType Type { get; set; }
        public byte[] CommandData { get; set; }
        public int Tries { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.ComboBoxBindItem
{
    public class ComboBoxBindItem
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.Security
{
    public class ResponseDTO
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.Portal
{
    public class Member
    {
        public int MemberID { get; set; }
        public int MemberTypeID { get; set; }
        public int CompanyID { get; set; }
        public string CompanyName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    /// <summary>A device as the portal records it.</summary>
    public class DeviceDetails
    {
        public int DeviceID { get; set; }
        public int DeviceStatusTypeID { get; set; }
        public DeviceStatusType DeviceStatusType { get; set; }
        public string BatchNo { get; set; }
        public int BoardDate { get; set; }
        public string BoardSerialNo { get; set; }
        public int CustomerMemberID { get; set; }
        public int DealerCompanyID { get; set; }
        public Company DealerCompany { get; set; }
        public bool DealerTestCompleted { get; set; }
        public bool TalvaTraTestCompleted { get; set; }
        public bool BlockFirmwareLoad { get; set; }
        public bool ForceAllowClassification { get; set; }
        public DeviceType DeviceType { get; set; }
    }

    public class DeviceStatusType
    {
        public string Description { get; set; }
    }

    public class Company
    {
        public int CompanyID { get; set; }
    }

    public class DeviceType
    {
        public int CustomerCode { get; set; }
    }
}

namespace TuningLibrary.BL.Enum.Shared
{
    /// <summary>The kind of a write; its value is sent to the device with the data.</summary>
    public enum CommandType : byte { FlashWrite = 1, CloneWrite, DeviceSerialisation, DeviceClassification, FirmwareUpload }

    public enum DeviceStatus { BlackListed = 8 }

    public enum MemberType { VehicleTunerAdmin = 5 }
}

namespace TuningLibrary.Managers
{
    public static class ToolManager
    {
        public enum States { ReadDeviceDetails, DeviceConnectionFailed }
    }
}
