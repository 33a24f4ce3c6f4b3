/*
 * WCF duplex contract for an instrument session: the client starts and stops it, sends command
 * strings, subscribes for responses and can fetch a simulator controller, while the service pushes
 * each response back through IInstrumentCallback.OnNewResponse.
 */
using System;
using System.ServiceModel;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Simulator
{
    public interface IInstrumentCallback
    {
        /// <summary>
        /// One-way, so the service does not wait for the client to handle the response.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNewResponse(string message, DateTime timestamp);
    }

    /// <summary>Represents WCF service interface.</summary>
    [ServiceContractAttribute(CallbackContract = typeof(IInstrumentCallback))]
    public interface IWCFCommunication
    {
        [OperationContractAttribute]
        bool Start(Int16 productId, String serialNumber);

        [OperationContractAttribute]
        void Stop();

        [OperationContractAttribute]
        void SendCommand(String command);

        [OperationContractAttribute]
        bool Subscribe();

        [OperationContractAttribute]
        bool Unsubscribe();

        [OperationContractAttribute]
        bool Abort();

       [OperationContractAttribute]
		ISimulatorController GetSimulatorController();
    }
}
