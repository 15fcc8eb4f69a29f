/*
 * Integration tests that run Finder and GenericUDPMessage on a real network where this machine's
 * only non-loopback IPv4 address is FinderAddress and two kiosk devices answer discovery. Each
 * test that sends or discovers first checks that network. It then exchanges real UDP datagrams,
 * with a three-second receive timeout so that a missing datagram fails the test instead of
 * hanging.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace Norvanor.Discovery
{
    // Needs the test LAN of stubs/testlan.sh. One class, so that its tests run one at a time.
    public class TestLanTests
    {
        private const string FinderAddress = "10.19.76.1";

        /// <summary>
        /// Fails unless the machine's non-loopback IPv4 addresses are exactly FinderAddress, so the
        /// tests stop rather than run on some other network.
        /// </summary>
        private static void AssertInsideTestLan()
        {
            IEnumerable<string> addresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Where(info => info.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(info.Address))
                .Select(info => info.Address.ToString());
            Assert.Equal(new[] { FinderAddress }, addresses);
        }

        [Fact]
        public void FindNetworkAdaptersListsTheFindersAdapter()
        {
            // Assert.Single also fails if two adapters carry the address.
            NetworkAdapter adapter = Assert.Single(Finder.FindNetworkAdapters(), a => a.IPAddress == FinderAddress);
            Assert.Equal("255.255.255.0", adapter.SubnetMask);
            Assert.Equal("Enabled", adapter.Status);
        }

        [Fact]
        public void FindDevicesAsyncReturnsEachStandInOncePerCall()
        {
            AssertInsideTestLan();
            // Calling twice checks that a repeated search gives the same two devices, each listed
            // once.
            for (int call = 0; call < 2; call++)
            {
                // Sorting makes the comparison independent of reply order.
                IEnumerable<string> devices = Finder.FindDevicesAsync().Select(device => device.Hostname + " " + device.IpAddress).OrderBy(device => device);
                Assert.Equal("kiosk-1:eth0 10.19.76.11, kiosk-2:eth0 10.19.76.12", string.Join(", ", devices));
            }
        }

        [Fact]
        public void SendBroadcastMessageReachesAListenerOnTheDiscoveryPort()
        {
            AssertInsideTestLan();
            GenericUDPMessage sent = new GenericUDPMessage(FinderAddress, MessageType.DiscoveryRequest, "finder", "1.0", MessageConstants.DiscoveryRequestMessage);
            // Binds the discovery port before sending, so the broadcast can be received here.
            using (UdpClient listener = new UdpClient(MessageConstants.UDPListenPort))
            {
                listener.Client.ReceiveTimeout = 3000;
                Assert.True(sent.SendBroadcastMessage());
                IPEndPoint sender = null;
                // Comparing the ToString output checks that the fields survive the trip through
                // the socket.
                Assert.Equal(sent.ToString(), new GenericUDPMessage("", listener.Receive(ref sender)).ToString());
            }
        }

        [Fact]
        public void SendMessageReachesAnEndpointFromTheDiscoveryPort()
        {
            AssertInsideTestLan();
            GenericUDPMessage sent = new GenericUDPMessage(FinderAddress, MessageType.DiscoveryResponse, "finder", "1.0", MessageConstants.DiscoveryReplyMessage);
            // Port 0 lets the system pick a free port, and the listener's local endpoint then
            // gives the send target.
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Parse(FinderAddress), 0)))
            {
                listener.Client.ReceiveTimeout = 3000;
                Assert.True(sent.SendMessage((IPEndPoint)listener.Client.LocalEndPoint));
                IPEndPoint sender = null;
                byte[] received = listener.Receive(ref sender);
                // The reply must come from the discovery port, which shows that SendMessage sends
                // from UDPListenPort.
                Assert.Equal(MessageConstants.UDPListenPort, sender.Port);
                Assert.Equal(sent.ToString(), new GenericUDPMessage("", received).ToString());
            }
        }
    }
}
