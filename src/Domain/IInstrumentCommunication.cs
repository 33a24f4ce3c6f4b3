/*
 * Contract a hosting platform uses to talk to one instrument. It connects by product id and
 * serial, sends text commands or an abort, and reports each outgoing command, answer and failure
 * as an event carrying CommunicationMessageEventArgs. Connection settings go in as XML or a
 * protocol string and come back as text.
 */
using System;
using System.Xml;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Link to one instrument: commands go out through SendCommand, answers come back as NewResponse.
    /// </summary>
    public interface IInstrumentCommunication : IDisposable
    {
        event EventHandler<CommunicationMessageEventArgs> NewCommand;
        event EventHandler<CommunicationMessageEventArgs> NewResponse;
        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        bool IsConnected { get; }

        bool Connect(short productId, string serialNumber, bool sendErrorEvent = true);
        void Disconnect();
        bool SendCommand(string command);
        bool Abort();
        void SetConnectionParameters(XmlElement parameters);
        void SetConnectionParameters(string communicationProtocol);
        string GetConnectionParameters();
    }
}
