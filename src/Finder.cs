/*
 * Discovers devices on the local IPv4 networks by broadcasting a discovery request over UDP and
 * collecting the replies, parsed as GenericUDPMessage. FindNetworkAdapters only lists the IPv4
 * addresses of up Ethernet, Wi-Fi and PPP interfaces for display. FindDevicesAsync runs
 * SearchNetwork for each qualifying adapter in parallel and merges the results under a lock.
 * FindDevices walks the adapters one at a time and broadcasts five times per address. It keeps
 * only replies whose address answers an HTTP GET, and pushes status, progress and the growing
 * device list to a MainForm through the WPF dispatcher. Each send uses its own socket bound to the
 * adapter's address on the discovery port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace Norvanor.Discovery
{
    public class Finder
    {
        /// <summary>
        /// Receive timeout applied to every discovery socket. When no datagram arrives for 1500 ms,
        /// Receive throws, and the receive loops end through their catch blocks.
        /// </summary>
        private const int receiveTimeoutMs = 1500;
        /// <summary>
        /// Collects every valid discovery response that SearchNetwork sees across calls. As a
        /// static field it persists between searches and is shared by the parallel search tasks.
        /// </summary>
        private static List<GenericUDPMessage> _devices = new List<GenericUDPMessage>();

        /// <summary>
        /// Builds one NetworkAdapter entry per IPv4 unicast address of each up Ethernet, Wi-Fi or
        /// PPP interface, so an interface with two IPv4 addresses yields two entries. Down
        /// interfaces are filtered out first, so Status here is always "Enabled".
        /// </summary>
        public static List<NetworkAdapter> FindNetworkAdapters()
        {
            List<NetworkAdapter> returnAdapters = new List<NetworkAdapter>();

            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp)
                {
                    if (adapter.OperationalStatus.ToString().ToUpper() == "UP")
                    {
                        IPInterfaceProperties interfaceProperties = adapter.GetIPProperties();
                        foreach (var ipinfo in interfaceProperties.UnicastAddresses)
                        {
                            // Skips IPv6 addresses, so IPv4Mask is read only for InterNetwork
                            // entries.
                            if (ipinfo.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                returnAdapters.Add(new NetworkAdapter()
                                {
                                    AdapterName = adapter.Name,
                                    Status = adapter.OperationalStatus.ToString().ToUpper() == "UP" ? "Enabled" : "Disabled",
                                    IPAddress = ipinfo.Address.ToString(),
                                    SubnetMask = ipinfo.IPv4Mask.ToString()
                                });
                            }
                        }

                    }
                }

            }

            return returnAdapters;
        }

        /// <summary>
        /// Searches all non-down Ethernet and Wi-Fi adapters with IPv4 concurrently and returns the
        /// combined replies once every search has finished. Unlike FindDevices, it sends one
        /// broadcast per address, does no HTTP check and reports no progress. Returns an empty list
        /// when no adapter qualifies.
        /// </summary>
        public static List<GenericUDPMessage> FindDevicesAsync()
        {
            List<GenericUDPMessage> returnDevices = new List<GenericUDPMessage>();

            var allAdapters = NetworkInterface.GetAllNetworkInterfaces();
            List<NetworkInterface> adapters = new List<NetworkInterface>();
            foreach (NetworkInterface adapter in allAdapters)
            {
                // Accepts any state other than Down, including Unknown or Testing, which is wider
                // than the Up-only test in FindNetworkAdapters.
                if (adapter.OperationalStatus.ToString().ToUpperInvariant() != "DOWN")
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            adapters.Add(adapter);
                        }
                    }
                }
            }

            Task[] allTasks = new Task[adapters.Count];

            for (int i = 0; i < adapters.Count; i++)
            {
                // Copies the adapter into a local so each lambda captures its own adapter, not the
                // shared loop index.
                var searchAdapter = adapters[i];
                // Creates the tasks unstarted. Each one blocks on SearchNetwork's result and
                // appends it to the shared list under a lock, because several tasks can finish at
                // once.
                allTasks[i] = new Task(() => { var found = SearchNetwork(searchAdapter).Result; lock (returnDevices) { returnDevices.AddRange(found); } });
            }

            Parallel.ForEach(allTasks, t =>
            {
                t.Start();
            });

            // Blocks the caller until every per-adapter search has returned, so the list is
            // complete when it is returned. An exception thrown inside a task surfaces here as an
            // AggregateException.
            Task.WaitAll(allTasks);

            return returnDevices;
        }

        /// <summary>
        /// Runs synchronously and wraps its list in a completed task. For each IPv4 address of the
        /// adapter, it binds a broadcast-enabled socket to that address on the discovery port,
        /// sends one request and reads replies until a receive fails. It keeps replies that parse
        /// as DiscoveryResponse with a non-empty host name. An error outside the receive loop ends
        /// the search for this adapter and returns what was found so far.
        /// </summary>
        private static Task<List<GenericUDPMessage>> SearchNetwork(NetworkInterface adapter)
        {
            List<GenericUDPMessage> foundDevices = new List<GenericUDPMessage>();
            UdpClient udpClient = new UdpClient();

            // The request carries the blank IP, this machine's host name and the application's
            // product version. MessageBytes serializes it into the separator-joined ASCII wire
            // format.
            GenericUDPMessage message = new GenericUDPMessage(MessageConstants.IpAddressBlank, MessageType.DiscoveryRequest, Dns.GetHostName(), System.Windows.Forms.Application.ProductVersion, MessageConstants.DiscoveryRequestMessage);
            var messageBytes = message.MessageBytes;
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Broadcast, MessageConstants.UDPListenPort);
            IPEndPoint receiveEndpoint = new IPEndPoint(IPAddress.Any, 0);
            try
            {

                foreach (var ipinfo in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ipinfo.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var sendingClient = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        sendingClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                        sendingClient.ReceiveTimeout = receiveTimeoutMs;
                        IPEndPoint listenEp = new IPEndPoint(ipinfo.Address, MessageConstants.UDPListenPort);
                        // Binding to the adapter's own address makes the broadcast leave from that
                        // address, and replies sent to this address and port are read on this
                        // socket.
                        sendingClient.Bind(listenEp);
                        sendingClient.SendTo(messageBytes, endpoint);

                        var data = new byte[1024];
                        // The loop condition stays true because the timeout is never changed. The
                        // loop is therefore left only through the catch, typically after 1500 ms
                        // with no datagram.
                        do
                        {
                            try
                            {
                                // Clearing matters because trimBytes cuts at the last non-zero
                                // byte. Without it, leftover bytes from a longer earlier datagram
                                // would be parsed as part of a shorter one.
                                Array.Clear(data, 0, data.Length);
                                sendingClient.Receive(data);

                                GenericUDPMessage foundDevice = new GenericUDPMessage(receiveEndpoint.Address.ToString(), trimBytes(data));
                                if (foundDevice.MessageType == MessageType.DiscoveryResponse && !string.IsNullOrEmpty(foundDevice.Hostname))
                                {
                                    _devices.Add(foundDevice);
                                    foundDevices.Add(foundDevice);
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.ToString());
                                break;
                            }
                        } while (sendingClient.ReceiveTimeout != 0);

                        sendingClient.Shutdown(SocketShutdown.Both);
                        sendingClient.Close();
                    }
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return Task.FromResult(foundDevices);
        }

        /// <summary>
        /// Returns a copy of input up to and including its last non-zero byte, dropping the zero
        /// padding after a datagram shorter than the buffer. For example, a 150-byte buffer holding
        /// 40 bytes of text yields a 40-byte array. Inputs of length 0 or 1 give null.
        /// </summary>
        private static byte[] trimBytes(byte[] input)
        {
            if (input.Length > 1)
            {
                int i = input.Length - 1;
                while (input[i] == 0)
                {
                    --i;
                }

                byte[] temp = new byte[i + 1];

                for (int ctr = 0; ctr < (i + 1); ctr++)
                {
                    temp[ctr] = input[ctr];
                }

                return temp;
            }

            return null;

        }

        /// <summary>
        /// Interactive search for MainForm. It visits each non-down Ethernet, Wi-Fi or PPP adapter
        /// with IPv4 in turn on the calling thread, and returns the same list it has been pushing
        /// to the form. The status text, progress and device list are updated through
        /// Dispatcher.Invoke. The call blocks for the whole search because of the sleeps, receive
        /// timeouts and HTTP checks.
        /// </summary>
        public static List<GenericUDPMessage> FindDevices(MainForm form)
        {
            object lockObj = new object();
            // Counts the adapters announced so far. It is passed to UpdateText with the message,
            // starting at 0 for the first adapter.
            int counter = 0;
            // Takes the WPF application's dispatcher, so the form callbacks run on the
            // dispatcher's thread rather than the one running this search.
            var dispatcher = System.Windows.Application.Current.Dispatcher;

            List<GenericUDPMessage> searchingDevices = new List<GenericUDPMessage>();
            GenericUDPMessage message = new GenericUDPMessage(MessageConstants.IpAddressBlank, MessageType.DiscoveryRequest, Dns.GetHostName(), System.Windows.Forms.Application.ProductVersion, MessageConstants.DiscoveryRequestMessage);
            var messageBytes = message.MessageBytes;
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Broadcast, MessageConstants.UDPListenPort);
            IPEndPoint receiveEndpoint = new IPEndPoint(IPAddress.Any, 0);
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus.ToString().ToUpperInvariant() != "DOWN")
                {

                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp)
                    {

                        if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                        {

                            string updateMessage = "Searching: " + adapter.Description;

                            dispatcher.Invoke(new MainForm.UpdateTextCallback(form.UpdateText),
                                  new object[] { updateMessage, counter });

                            Thread.Sleep(100);

                            counter++;
                            try
                            {
                                foreach (var ipinfo in adapter.GetIPProperties().UnicastAddresses)
                                {
                                    try
                                    {
                                        if (ipinfo.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {

                                            IPEndPoint listenEp = new IPEndPoint(ipinfo.Address, MessageConstants.UDPListenPort);

                                            Socket sendingClient = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                                            sendingClient.EnableBroadcast = true;
                                            sendingClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                                            sendingClient.ReceiveTimeout = receiveTimeoutMs;
                                            sendingClient.Bind(listenEp);


                                            // Runs five broadcast rounds per address. Progress is
                                            // reported as i/5 of 100, giving 0, 20, 40, 60 and 80.
                                            // It reaches 100 only when an error aborts the rounds.
                                            for (int i = 0; i < 5; i++)
                                            {
                                                sendingClient.SendTo(messageBytes, endpoint);

                                                dispatcher.Invoke(new MainForm.UpdateProgressCallback(form.UpdateProgress),
                                                         new object[] { (int)(i / 5.0 * 100.0) });

                                                // Gives devices 100 ms to answer before the first
                                                // receive of the round.
                                                Thread.Sleep(100);

                                                // Reads replies into a 150-byte buffer, cleared
                                                // before each receive so that trimBytes sees only
                                                // the current datagram.
                                                var bufferSize = 150;
                                                var data = new byte[bufferSize];
                                                var startTime = DateTime.UtcNow;

                                                // Reads queued replies for at most 10 seconds after
                                                // the send. It leaves sooner once Available shows
                                                // nothing pending after a handled datagram.
                                                do
                                                {
                                                    try
                                                    {
                                                        Array.Clear(data, 0, bufferSize);
                                                        sendingClient.Receive(data);
                                                        lock (lockObj)
                                                        {
                                                            byte[] temp = trimBytes(data);

                                                            // IpAddress is the fifth field of the reply when
                                                            // present, otherwise the address passed in.
                                                            GenericUDPMessage device = new GenericUDPMessage(receiveEndpoint.Address.ToString(), temp);

                                                            //Handle eth or wlan from kiosks
                                                            if (device.IpAddress.Contains("eth0:.0.0.0") || device.IpAddress.Contains("wlan0:.0.0.0") || device.IpAddress.Contains(MessageConstants.IpAddressBlank))
                                                            {
                                                                // do nothing
                                                            }
                                                            else
                                                            {
                                                                // Both message types count. A DiscoveryResponse
                                                                // names one address, while a DiscoveryRequest from
                                                                // another device may list several comma-separated
                                                                // addresses, each handled separately.
                                                                if (device.MessageType == MessageType.DiscoveryResponse || device.MessageType == MessageType.DiscoveryRequest)
                                                                {
                                                                    if (!string.IsNullOrEmpty(device.Hostname))
                                                                    {
                                                                        if (device.MessageType == MessageType.DiscoveryRequest)
                                                                        {
                                                                            string ipFields = device.IpAddress;
                                                                            // A request whose IP field has no comma adds nothing
                                                                            // to the list.
                                                                            if (ipFields.Contains(","))
                                                                            {
                                                                                string[] fields = ipFields.Split(new char[] { ',' });
                                                                                // Only fields with exactly three dots are tried, so
                                                                                // interface-prefixed or empty fields are skipped.
                                                                                foreach (var ip in fields.ToList().Where(x => x.Count(c => c == '.') == 3))
                                                                                {
                                                                                    // Detects duplicates by IpAddress, so an address
                                                                                    // already listed is neither rechecked over HTTP nor
                                                                                    // added again.
                                                                                    if (!searchingDevices.Exists(x => x.IpAddress == ip))
                                                                                    {
                                                                                        // Builds a fresh message per address, so each entry
                                                                                        // has its own IpAddress and ConnectionName while
                                                                                        // sharing the sender's host name and version.
                                                                                        GenericUDPMessage kioskMessage = new GenericUDPMessage(receiveEndpoint.Address.ToString(), temp);
                                                                                        if (CheckIPforHttpConnection(ip))
                                                                                        {
                                                                                            if (fields.ToList().IndexOf(ip) == 0)
                                                                                            {
                                                                                                kioskMessage.ConnectionName = "Wired";
                                                                                            }
                                                                                            else if (fields.ToList().IndexOf(ip) == 1)
                                                                                            {
                                                                                                kioskMessage.ConnectionName = "WiFi";
                                                                                            }
                                                                                            kioskMessage.IpAddress = ip;
                                                                                            searchingDevices.Add(kioskMessage);

                                                                                            // Sends the whole list to the form after every
                                                                                            // addition, not just the new entry.
                                                                                            dispatcher.Invoke(new MainForm.UpdateDataCallback(form.UpdateData),
                                                                                                    new object[] { searchingDevices });

                                                                                        }
                                                                                    }

                                                                                }
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            // Adds a new address only if it answers HTTP. A
                                                                            // repeat reply for a known address can only fill in
                                                                            // a missing version.
                                                                            if (!searchingDevices.Exists(x => x.IpAddress == device.IpAddress))
                                                                            {
                                                                                if (CheckIPforHttpConnection(device.IpAddress))
                                                                                {
                                                                                    // Replies tag the host name with the interface. For
                                                                                    // example, "kiosk:eth0" becomes host "kiosk" with
                                                                                    // connection Wired, and "kiosk:wlan0" becomes
                                                                                    // "kiosk" with WiFi.
                                                                                    if (device.Hostname.Contains("eth0"))
                                                                                    {
                                                                                        device.Hostname = device.Hostname.Replace(":eth0", "");
                                                                                        device.ConnectionName = "Wired";
                                                                                    }
                                                                                    else if (device.Hostname.Contains("wlan0"))
                                                                                    {
                                                                                        device.Hostname = device.Hostname.Replace(":wlan0", "");
                                                                                        device.ConnectionName = "WiFi";
                                                                                    }

                                                                                    searchingDevices.Add(device);
                                                                                    dispatcher.Invoke(new MainForm.UpdateDataCallback(form.UpdateData),
                                                                                        new object[] { searchingDevices });
                                                                                }

                                                                            }
                                                                            else
                                                                            {
                                                                                // Updates only an entry whose Version is still empty
                                                                                // or whitespace, so once an address has a non-empty
                                                                                // version, later replies do not change it.
                                                                                var foundDevice = searchingDevices.Find(x => x.IpAddress == device.IpAddress && string.IsNullOrWhiteSpace(x.Version));
                                                                                if (foundDevice != null)
                                                                                {
                                                                                    foundDevice.Version = device.Version;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Console.WriteLine(ex.Message);
                                                        // Setting i past 5 ends the send loop for this
                                                        // address as well as the receive loop. A receive
                                                        // timeout or parse error thus stops all remaining
                                                        // rounds on this address and shows 100 percent
                                                        // progress.
                                                        i = 10000;
                                                        dispatcher.Invoke(new MainForm.UpdateProgressCallback(form.UpdateProgress),
                                                                 new object[] { 100 });

                                                        break;
                                                    }

                                                    // Checks Available after each handled datagram. With
                                                    // no pending bytes, the round ends here instead of
                                                    // waiting for another timeout.
                                                    if (sendingClient.Available <= 0)
                                                    {
                                                        break;
                                                    }

                                                } while ((DateTime.UtcNow - startTime).TotalSeconds < 10);
                                            }

                                            sendingClient.Shutdown(SocketShutdown.Both);
                                            sendingClient.Close();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Catches errors per address, so the loop continues with
                                        // the adapter's next unicast address.
                                        Console.WriteLine(ex.Message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error reading the adapter's IP properties skips only that
                                // adapter.
                                Console.WriteLine(ex.Message);
                            }
                        }
                    }
                }
            }
            return searchingDevices;
        }

        /// <summary>
        /// Counts an address as a device only if it has exactly three dots and an HTTP GET to its
        /// root returns a success response within one second. Timeouts, refused connections,
        /// non-success status codes and other errors all yield false through the catch. The caller
        /// is blocked while the request runs.
        /// </summary>
        private static bool CheckIPforHttpConnection(string ipaddress)
        {
            try
            {
                if (ipaddress.Count(c => c == '.') != 3)
                {
                    return false;
                }

                bool responseFromHttp = false;
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    httpClient.Timeout = new TimeSpan(0, 0, 1);
                    var task = httpClient.GetStreamAsync("http://" + ipaddress);
                    // Result blocks until the request completes. A failed request throws an
                    // AggregateException here, which the catch turns into false.
                    if (task.Result.CanRead)
                    {
                        responseFromHttp = true;
                    }
                }

                return responseFromHttp;


            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
