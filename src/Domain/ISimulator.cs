using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Simulated instrument that a hosting platform hands to a link.
    /// </summary>
    public interface ISimulator
    {
        event EventHandler<CommunicationMessageEventArgs> NewResponse;

        bool Start(short productId, string serialNumber);
        void Stop();
        bool SendCommand(string command);
        bool Abort();
        ISimulatorController Controller { get; }
    }
}
