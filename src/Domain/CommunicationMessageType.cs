/*
 * Marks a link message as a response, an error or a disconnection.
 */
namespace Brimerel.MIP.Platform.Domain
{
    public enum CommunicationMessageType
    {
        Response,
        Error,
        Disconnected,
    }
}
