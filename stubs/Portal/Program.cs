// Stand-in for the company portal's web service (a plain replacement, not the portal): an
// HttpListener console program. Devices, members and manufacturer dispatch groups load from
// portal.json beside it and change in memory only. Sign-in is the plain check of the e-mail
// address and password written in that file. Under /softwarecontroller/ it answers the calls of
// the device manager, each with the portal's status rules; any other path is served from the
// folder www beside it, a folder as an HTML directory listing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Security;

namespace Portal
{
    public class PortalStandIn
    {
        static readonly string[] StatusNames = { "Manufactured", "Dispatched to TalvaTra", "TalvaTra received", "Dispatched to dealer", "Dealer received", "Dispatched to customer", "Active", "Blacklisted" };
        const string NoBoardSerial = "00 00 00 00";

        /// <summary>The customer code of the brand that devices added here are made for.</summary>
        public int CustomerCode { get; set; }
        public List<PortalMember> Members { get; set; }
        public List<PortalDevice> Devices { get; set; }
        public List<DispatchGroup> ManufacturerDispatchGroups { get; set; }

        string webFolder;

        static void Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("Usage: Portal.exe <port>");
                return;
            }
            Load(AppDomain.CurrentDomain.BaseDirectory).Serve(port);
            Console.WriteLine("Portal serving on port " + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Reads portal.json from the folder, and serves its www folder.</summary>
        public static PortalStandIn Load(string folder)
        {
            PortalStandIn portal = JsonConvert.DeserializeObject<PortalStandIn>(File.ReadAllText(Path.Combine(folder, "portal.json")));
            portal.webFolder = Path.Combine(folder, "www");
            return portal;
        }

        public HttpListener Serve(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    lock (this)
                    {
                        Handle(context);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        void Handle(HttpListenerContext context)
        {
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (path.Length < 2 || path[0] != "softwarecontroller")
                {
                    ServeFile(context, Path.Combine(new[] { webFolder }.Concat(path.Select(Uri.UnescapeDataString)).ToArray()));
                    return;
                }
                object answer;
                // Signing in is done with the e-mail address and password alone.
                if (path[1] != "login" && (context.Request.Headers["apikey"] == null || context.Request.Headers["Authorization"] == null))
                {
                    context.Response.StatusCode = 401;
                    answer = Refuse("The API key and the authorization are required.");
                }
                else
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    answer = Answer(path[1], path.ElementAtOrDefault(2), JsonConvert.DeserializeObject<PortalRequest>(body) ?? new PortalRequest());
                }
                Write(context, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
            }
            finally
            {
                context.Response.Close();
            }
        }

        object Answer(string action, string argument, PortalRequest request)
        {
            PortalDevice device = Devices.Find(d => d.DeviceID == request.DeviceID);
            switch (action)
            {
                case "login":
                    PortalMember member = Members.Find(m => string.Equals(m.Email, request.Email, StringComparison.OrdinalIgnoreCase) && m.Password == request.Password);
                    if (member == null) return Refuse("The e-mail address or the password is not correct.");
                    return new { Success = true, Message = "", Member = member };
                case "getDeviceDetails":
                    return Describe(Devices.Find(d => d.SerialNo == request.SerialNo && d.HardwareReleaseTypeID == request.HardwareReleaseTypeID
                                                      && (d.BoardSerialNo == NoBoardSerial || d.BoardSerialNo == request.BoardSerialNo)));
                case "addDevice":
                    if (Devices.Exists(d => d.SerialNo == request.SerialNo)) return Refuse("The device " + request.SerialNo + " already exists.");
                    Devices.Add(new PortalDevice
                    {
                        DeviceID = Devices.Select(d => d.DeviceID).DefaultIfEmpty().Max() + 1, SerialNo = request.SerialNo,
                        HardwareReleaseTypeID = request.HardwareReleaseTypeID, DeviceStatusTypeID = 1, BatchNo = "0", BoardSerialNo = NoBoardSerial,
                        CustomerMemberID = 1, DealerCompanyID = 1, DealerCompany = new Company { CompanyID = 1 }, DeviceType = new DeviceType { CustomerCode = CustomerCode },
                    });
                    return Accept();
                case "markDeviceAsDispatch":
                    if (device == null || device.DeviceStatusTypeID != 1 || device.BatchNo != "0") return Refuse("Only a manufactured device without a batch number can be marked as dispatched.");
                    device.BatchNo = request.BatchNo;
                    OpenGroup(request.MemberID).DeviceSerialNumbers.Add(device.SerialNo);
                    return Accept();
                case "listManufacturerDispatchGroupDetails":
                    return OpenGroup(int.Parse(argument));
                case "sendManufacturerDispatchGroup":
                    DispatchGroup group = OpenGroup(request.MemberID);
                    if (group.DeviceSerialNumbers.Count == 0) return Refuse("The group holds no devices.");
                    Devices.FindAll(d => group.DeviceSerialNumbers.Contains(d.SerialNo)).ForEach(d => d.DeviceStatusTypeID = 2);
                    group.Sent = true;
                    OpenGroup(request.MemberID);
                    return Accept();
                case "receiveDevice":
                    if (device == null || !new[] { 2, 4, 6 }.Contains(device.DeviceStatusTypeID)) return Refuse("The device is not on its way to be received.");
                    // The device's customer receives it as active; anyone else takes it one step on.
                    device.DeviceStatusTypeID = request.MemberID == device.CustomerMemberID ? 7 : device.DeviceStatusTypeID + 1;
                    return Accept();
                case "completeTalvaTraTest":
                    if (device == null || device.DeviceStatusTypeID != 3) return Refuse("Only a device received at TalvaTra can be tested there.");
                    device.TalvaTraTestCompleted = true;
                    return Accept();
                case "completeDealerTest":
                    if (device == null || device.DeviceStatusTypeID != 5) return Refuse("Only a device received by its dealer can be tested by the dealer.");
                    device.DealerTestCompleted = true;
                    return Accept();
                default:
                    return Refuse("Unknown call: " + action);
            }
        }

        PortalDevice Describe(PortalDevice device)
        {
            if (device != null) device.DeviceStatusType = new DeviceStatusType { Description = StatusNames[device.DeviceStatusTypeID - 1] };
            return device;
        }

        /// <summary>The member's group that is not yet sent; a new, empty one when there is none.</summary>
        DispatchGroup OpenGroup(int memberID)
        {
            DispatchGroup group = ManufacturerDispatchGroups.Find(g => g.MemberID == memberID && !g.Sent);
            if (group != null) return group;
            group = new DispatchGroup { ManufacturerDispatchGroupID = ManufacturerDispatchGroups.Count + 1, MemberID = memberID, DeviceSerialNumbers = new List<string>() };
            ManufacturerDispatchGroups.Add(group);
            return group;
        }

        static ResponseDTO Accept()
        {
            return new ResponseDTO { Success = true, Message = "" };
        }

        static ResponseDTO Refuse(string message)
        {
            return new ResponseDTO { Success = false, Message = message };
        }

        static void ServeFile(HttpListenerContext context, string path)
        {
            if (File.Exists(path))
            {
                Write(context, "application/octet-stream", File.ReadAllBytes(path));
            }
            else if (Directory.Exists(path))
            {
                var listing = new StringBuilder("<html><body>\n");
                foreach (string folder in Directory.GetDirectories(path).Select(Path.GetFileName).OrderBy(n => n))
                    listing.AppendFormat("<a href=\"{0}/\">{1}/</a><br>\n", Uri.EscapeDataString(folder), WebUtility.HtmlEncode(folder));
                foreach (string file in Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(n => n))
                    listing.AppendFormat("<a href=\"{0}\">{1}</a><br>\n", Uri.EscapeDataString(file), WebUtility.HtmlEncode(file));
                Write(context, "text/html", Encoding.UTF8.GetBytes(listing.Append("</body></html>\n").ToString()));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        static void Write(HttpListenerContext context, string contentType, byte[] content)
        {
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }
    }

    public class PortalMember : Member
    {
        public string Email { get; set; }
        public string Password { get; set; }

        public bool ShouldSerializePassword()
        {
            return false;
        }
    }

    public class PortalDevice : DeviceDetails
    {
        public string SerialNo { get; set; }
        public int HardwareReleaseTypeID { get; set; }
    }

    public class DispatchGroup
    {
        public int ManufacturerDispatchGroupID { get; set; }
        public int MemberID { get; set; }
        public bool Sent { get; set; }
        public List<string> DeviceSerialNumbers { get; set; }
    }

    /// <summary>Any request body; JSON names match whatever their case.</summary>
    public class PortalRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string SerialNo { get; set; }
        public string BoardSerialNo { get; set; }
        public int HardwareReleaseTypeID { get; set; }
        public int DeviceID { get; set; }
        public int MemberID { get; set; }
        public string BatchNo { get; set; }
    }
}
