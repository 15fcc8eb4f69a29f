/*
 * Shared protocol constants: the UDP port used both for binding and as the broadcast target, the
 * field separator of the wire format, the text payloads, and the blank IP placeholder sent in
 * requests and used to filter replies.
 */
namespace Norvanor.Discovery
{
    public class MessageConstants
    {
        public const int UDPListenPort = 1976;

        /// <summary>
        /// ASCII unit separator, the one character that splits every wire-format field.
        /// </summary>
        public const char SeperatorCharacter = '\u001F';

        public const string DiscoveryRequestMessage = "Discover Norvanor Devices";
        public const string DiscoveryReplyMessage = "Norvanor Device Acknowledgement";
        public const string RemoteActivationTestMessage = "Test Remote Activation";
        public const string RemoteActivationMessage = "Remote Activation";
        public const string IpAddressBlank = "0.0.0.0";
    }
}
