using System;
using System.Net;
using System.Net.Sockets;
using Portal;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Methods;
using Xunit;

namespace DeviceManager.Tests
{
    public class PortalCallsTests
    {
        static readonly string PortalURL = StartPortal();

        static string StartPortal()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            PortalStandIn.Load(AppDomain.CurrentDomain.BaseDirectory).Serve(port);
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public void KnownDeviceComesBackWithItsStatusAndUnknownSerialGivesNull()
        {
            DeviceDetails device = SharedDeviceMethods.GetPortalDetails(PortalURL, "001 023 004 200", "00 00 00 00", 16, "key", "auth", false);

            Assert.Equal(1, device.DeviceStatusTypeID);
            Assert.Equal("Manufactured", device.DeviceStatusType.Description);
            Assert.Null(SharedDeviceMethods.GetPortalDetails(PortalURL, "009 009 009 009", "00 00 00 00", 16, "key", "auth", false));
            // Nothing is expected to answer on port 1, so the call fails and returns null; true
            // for the connection-thread flag keeps that failure out of ErrorLog.txt.
            Assert.Null(SharedDeviceMethods.GetPortalDetails("http://127.0.0.1:1", "001 023 004 200", "00 00 00 00", 16, "key", "auth", true));
        }

        [Fact]
        public void ListingGivesFoldersAndFilesApart()
        {
            Assert.Equal(new[] { "/TalvaTra" }, SharedDeviceMethods.ListDirectoryFolders(PortalURL + "/Portal/brand/", true));
            Assert.Empty(SharedDeviceMethods.ListDirectoryFolders(PortalURL + "/Portal/brand/", false));
            Assert.Equal(new[] { "TalvaTra Device Manager V1.1.7.zip" }, SharedDeviceMethods.ListDirectoryFolders(PortalURL + "/Portal/brand/TalvaTra", false));
            Assert.Null(SharedDeviceMethods.ListDirectoryFolders(PortalURL + "/NoSuchFolder/", true));
        }
    }
}
