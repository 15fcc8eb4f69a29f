/*
 * Kinds of discovery message; InvalidMessage marks text that failed to parse.
 */
namespace Norvanor.Discovery
{
    public enum MessageType
    {
        InvalidMessage,
        DiscoveryRequest,
        DiscoveryResponse
    }
}
