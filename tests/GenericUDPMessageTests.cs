/*
 * Checks how GenericUDPMessage parses its wire text. Fields are joined by the unit-separator
 * character in the order type, hostname, version, message, then an optional IP address.
 */
using Xunit;

namespace Norvanor.Discovery
{
    public class GenericUDPMessageTests
    {
        [Fact]
        public void MessageReadBackFromItsBytesKeepsEveryField()
        {
            GenericUDPMessage sent = new GenericUDPMessage("10.0.0.5", MessageType.DiscoveryResponse, "kiosk:eth0", "2.1.0", MessageConstants.DiscoveryReplyMessage);

            // Reading with IpAddressBlank in place of an address shows that the sent address
            // travels inside the bytes as the fifth field.
            GenericUDPMessage read = new GenericUDPMessage(MessageConstants.IpAddressBlank, sent.MessageBytes);

            Assert.Equal(MessageType.DiscoveryResponse, read.MessageType);
            Assert.Equal("kiosk:eth0", read.Hostname);
            Assert.Equal("2.1.0", read.Version);
            Assert.Equal(MessageConstants.DiscoveryReplyMessage, read.Message);
            Assert.Equal("10.0.0.5", read.IpAddress);
        }

        [Fact]
        public void MessageOfFourFieldsKeepsTheGivenIpAddress()
        {
            // With only four fields, the address passed to the constructor is kept.
            GenericUDPMessage read = new GenericUDPMessage("10.0.0.7", "DiscoveryRequest\u001Fhost\u001F1.0\u001FDiscover Norvanor Devices");

            Assert.Equal(MessageType.DiscoveryRequest, read.MessageType);
            Assert.Equal("10.0.0.7", read.IpAddress);
        }

        /// <summary>
        /// Empty text, too few fields and an unknown type name each yield InvalidMessage.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("DiscoveryRequest\u001Fhost\u001F1.0")]
        [InlineData("Unknown\u001Fhost\u001F1.0\u001Fmessage\u001F10.0.0.7")]
        public void MalformedMessageIsInvalid(string messageString)
        {
            Assert.Equal(MessageType.InvalidMessage, new GenericUDPMessage("10.0.0.7", messageString).MessageType);
        }
    }
}
