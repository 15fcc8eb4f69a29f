/*
 * Prints each network adapter Finder reports, with status, IP address and subnet mask, then each
 * device Finder discovers, with hostname, address and version.
 */
using System;

namespace Norvanor.Discovery
{
    public class Program
    {
        public static void Main()
        {
            foreach (NetworkAdapter adapter in Finder.FindNetworkAdapters())
            {
                Console.WriteLine("Adapter: " + adapter.AdapterName + " " + adapter.Status + " " + adapter.IPAddress + " " + adapter.SubnetMask);
            }

            // Starts only once the adapter loop has finished.
            foreach (GenericUDPMessage device in Finder.FindDevicesAsync())
            {
                Console.WriteLine("Device: " + device.Hostname + " " + device.IpAddress + " " + device.Version);
            }
        }
    }
}
