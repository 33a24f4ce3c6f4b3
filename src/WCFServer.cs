/*
 * Service side of the simulator pipe. One instance, shared by all clients, passes Start, Stop,
 * SendCommand and Abort to a single simulator and sends the simulator's responses to every
 * subscribed client callback. Subscribe and Unsubscribe record the calling client's callback
 * channel from the current operation context. A command that throws inside the simulator does not
 * fail the call. Instead, its message is broadcast to subscribers with an exception prefix on a
 * separate task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Simulator
{
    /// <summary>
    /// Single instance mode makes the host use the one object passed to it, so all clients share
    /// one subscriber list. Reentrant lets the service call back into clients during an operation.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public class WCFServer : IWCFCommunication
    {
        private readonly ISimulator _simulator;
        private readonly List<IInstrumentCallback> _subscribers;

        public WCFServer(ISimulator simulator)
        {
            _subscribers = new List<IInstrumentCallback>();
            _simulator = simulator;
            _simulator.NewResponse += Simulator_NewResponse;
        }

        public bool Subscribe()
        {
            try
            {
                // A callback channel already in the list is not added again, so repeated Subscribe
                // calls from one client deliver each response once. Any failure, such as no
                // current operation context, yields false.
                var callback = OperationContext.Current.GetCallbackChannel<IInstrumentCallback>();
                lock (_subscribers)
                    if (!_subscribers.Contains(callback))
                        _subscribers.Add(callback);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Unsubscribe()
        {
            try
            {
                // Removing a callback that is not listed changes nothing and still returns true.
                var callback = OperationContext.Current.GetCallbackChannel<IInstrumentCallback>();
                lock (_subscribers)
                    if (_subscribers.Contains(callback))
                        _subscribers.Remove(callback);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Start(short productId, string serialNumber)
        {
            return _simulator.Start(productId, serialNumber);
        }

        public void Stop()
        {
            _simulator.Stop();
        }

        public void SendCommand(string command)
        {
            try
            {
                _simulator.SendCommand(command);
            }
            catch(Exception ex)
            {
                // The innermost exception's message is broadcast from a separate task with the
                // prefix that WCFCommunication.OnNewResponse routes to CommunicationError, and
                // SendCommand returns normally.
                Task.Factory.StartNew(() => { NewResponse("Exception from Simulator: " + ex.GetBaseException().Message); });
            }
        }

        public void NewResponse(string message)
        {
            // Iterates over a copy because closed callbacks are removed from the list during the
            // loop. The list is locked because the simulator raises responses on its own thread,
            // while clients subscribe and unsubscribe on service threads.
            List<IInstrumentCallback> subscribers;
            lock (_subscribers)
                subscribers = _subscribers.ToList();
            subscribers.ForEach(callback =>
            {
                // Callbacks whose channel is no longer Opened, or whose call fails because the
                // client is gone, are dropped, so a dead client stops receiving messages.
                if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                {
                    try
                    {
                        callback.OnNewResponse(message, DateTime.UtcNow);
                    }
                    catch
                    {
                        lock (_subscribers)
                            _subscribers.Remove(callback);
                    }
                }
                else
                    lock (_subscribers)
                        _subscribers.Remove(callback);
            });
        }

        /// <summary>
        /// Tell Instrument to abort communication
        /// </summary>
        public bool Abort()
        {
            return _simulator.Abort();
        }

        public ISimulatorController GetSimulatorController()=> _simulator.Controller;

        void Simulator_NewResponse(object sender, CommunicationMessageEventArgs e)
        {
            // Only the message text of the simulator's event is broadcast.
            NewResponse(e.Message);
        }
    }
}
