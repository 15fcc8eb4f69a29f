/*
 * Plain display record of one IPv4 address on a network interface, filled with strings by
 * Finder.FindNetworkAdapters.
 */
using System.Net.NetworkInformation;

namespace Norvanor.Discovery
{
    public class NetworkAdapter
    {
        public string AdapterName { get; set; }
        public string Status { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
    }
}
