/*
 * Represents one discovery datagram and converts it to and from its wire form. That form is type,
 * host name, version, message text and IP address, joined by MessageConstants.SeperatorCharacter
 * and encoded as ASCII. The parsing constructors mark bad text as InvalidMessage instead of
 * throwing. The send helpers report failure by returning false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Norvanor.Discovery
{
    public class GenericUDPMessage
    {

        public GenericUDPMessage(string ipAddress, MessageType messageType, string hostname, string version, string message)
        {
            IpAddress = ipAddress;
            MessageType = messageType;
            Hostname = hostname;
            Version = version;
            Message = message;
        }

        public GenericUDPMessage(string ipAddress, string messageString)
        {
            IpAddress = ipAddress;

            if (string.IsNullOrEmpty(messageString))
            {
                MessageType = MessageType.InvalidMessage;
                return;
            }

            string[] entries = messageString.Split(MessageConstants.SeperatorCharacter);
            if (entries.Length < 4)
            {
                MessageType = MessageType.InvalidMessage;
                return;
            }

            try
            {
                // Enum.Parse is case-sensitive here and also accepts numeric strings. Anything
                // else throws and is caught.
                MessageType = (MessageType)Enum.Parse(typeof(MessageType), entries[0]);
            }
            catch
            {
                MessageType = MessageType.InvalidMessage;
                return;
            }

            Hostname = entries[1];
            Version = entries[2];
            Message = entries[3];
            if (entries.Length > 4)
            {
                IpAddress = entries[4];
            }
        }

        /// <summary>
        /// Decodes the bytes as ASCII before parsing. Bytes above 127 become '?'.
        /// </summary>
        public GenericUDPMessage(string ipAddress, byte[] byteMessage) : this(ipAddress, Encoding.ASCII.GetString(byteMessage))
        {
        }

        /// <summary>
        /// Sends from a client bound to the discovery port, so the datagram's source port is the
        /// discovery port.
        /// </summary>
        public bool SendMessage(IPEndPoint endpoint)
        {
            UdpClient client = new UdpClient(MessageConstants.UDPListenPort);
            try
            {
                client.Send(MessageBytes, MessageBytes.Length, endpoint);
            }
            catch (Exception udperror)
            {
                Console.WriteLine("UDP Error:" + udperror.Message);
                return false;
            }
            finally
            {
                client.Close();
            }

            return true;
        }

        public bool SendBroadcastMessage()
        {
            UdpClient client = new UdpClient();

            try
            {
                client.Send(MessageBytes, MessageBytes.Length, IPAddress.Broadcast.ToString(), MessageConstants.UDPListenPort);
            }
            catch (Exception udperror)
            {
                Console.WriteLine("UDP Error:" + udperror.Message);
                return false;
            }
            finally
            {
                client.Close();
            }

            return true;
        }

        /// <summary>
        /// Field order matches the parsing constructor. Null properties become empty fields.
        /// </summary>
        public override string ToString()
        {
            return MessageType.ToString() + MessageConstants.SeperatorCharacter +
                Hostname + MessageConstants.SeperatorCharacter +
                Version + MessageConstants.SeperatorCharacter +
                Message + MessageConstants.SeperatorCharacter +
                IpAddress;
        }

        /// <summary>
        /// Recomputed on every read, so property changes are reflected in the bytes sent.
        /// </summary>
        public byte[] MessageBytes
        {
            get
            {
                return Encoding.ASCII.GetBytes(ToString());
            }
        }

        public string IpAddress { get; set; }
        public MessageType MessageType { get; set; }
        public string Hostname { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
        public string ConnectionName { get; set; }

    }
}
