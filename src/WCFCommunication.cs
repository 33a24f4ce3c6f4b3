/*
 * Connects to a simulator through a duplex WCF named pipe and can also host the service in the
 * same process. With startServer, the constructor opens the host at an address built from the
 * application id and serial, and it can show the simulator window. Connect then opens a client
 * channel to that address, subscribes for callbacks and starts the simulator. Commands go out
 * through the channel. Responses come back through OnNewResponse and are raised as NewResponse, or
 * as CommunicationError when they carry a simulator exception. Closing the window tears down the
 * link and the host.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Simulator
{
    /// <summary>
    /// Reentrant allows calls into this callback object while it is itself waiting on an outgoing
    /// call to the service.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class WCFCommunication : IInstrumentCommunication, ISimulatorSupport, IInstrumentCallback
    {
        /// <summary>
        /// The application id followed by the serial forms the pipe name, which both the host and
        /// the client channel use.
        /// </summary>
        private readonly string _applicationId;
        private readonly WCFStarter _serverInitializer;
        private readonly string _serial;
        private readonly bool _startServer;
        private readonly ISimulator _simulator;

        private DuplexChannelFactory<IWCFCommunication> _channel;
        private IWCFCommunication _service;
        private bool _isConnected;
        private InstanceContext _context;
        private bool _disposed;
        private object _disposeLock = new object();

        /// <summary>
        /// With startServer, the host is opened here and, with showUI, the window is shown too, so
        /// construction throws if the host cannot start. Without startServer, the object waits for
        /// Connect to reach a host that already exists.
        /// </summary>
        public WCFCommunication(string applicationId, string serial, ISimulator simulator, bool startServer = true, bool showUI = true)
        {
            _applicationId = applicationId;
            _simulator = simulator;
            _serial = serial;
            _startServer = startServer;
            _serverInitializer = new WCFStarter();
            if (startServer)
                StartWithServer(showUI, simulator);
            else
                StartWithoutServer();
        }

        /// <summary>
        /// Leaves the application id and simulator unset, so the pipe address is built from the
        /// serial alone. No host is started here, although startServer still makes Dispose and
        /// window closing stop the starter.
        /// </summary>
        public WCFCommunication(string serial, bool startServer = true, bool showUI = true)
        {
            _serial = serial;
            _startServer = startServer;
            _serverInitializer = new WCFStarter();
            StartWithoutServer();
        }

        ~WCFCommunication()
        {
            Dispose(false);
        }

        public event EventHandler<CommunicationMessageEventArgs> NewCommand;
        public event EventHandler<CommunicationMessageEventArgs> NewResponse;
        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        public bool IsConnected => _isConnected;


        public bool Connect(short productId, string serialNumber, bool sendErrorEvent = true)
        {
            // Each connect opens a fresh channel, subscribes this object for callbacks and only
            // then starts the simulator. A failed subscription returns false without a start, and
            // channel exceptions reach the caller.
            if (_isConnected)
                return true;
            try
            {
                OpenChannel();
                _isConnected = _service.Subscribe();
                if (_isConnected)
                {
                    _isConnected = _service.Start(productId, serialNumber);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return _isConnected;
        }

        public void Disconnect()
        {
            // Cleared before the lock, so the state reads disconnected at once, even when nothing
            // is released.
            _isConnected = false;
            lock (_disposeLock)
            {
                // Nothing to release before Connect opened a channel or after an earlier Disconnect.
                if (_disposed || _service == null)
                    return;
                // This client leaves the subscriber list before the simulator stops. The channel
                // factory is closed, then the instance context, and clearing _service records that
                // nothing is left to release.
                _service.Unsubscribe();
                _service.Stop();
                _channel.Close();
                _context.Close();
                _service = null;
            }
        }

        public bool SendCommand(string command)
        {
            try
            {
                // Any exception here, including one from calling before Connect when there is no
                // channel, marks the link disconnected and is reported as an Error instead of
                // thrown. NewCommand is raised only after a successful send.
                _service.SendCommand(command);
                NewCommand?.Invoke(this, new CommunicationMessageEventArgs { Message = command });
            }
            catch (Exception)
            {
                _isConnected = false;
                CommunicationError?.Invoke(this, new CommunicationMessageEventArgs
                {
                    SerialNumber = _serial,
                    Code = 0,
                    Type = CommunicationMessageType.Error,
                    Message = $"Error with connection to simulator ({_serial}) - CMD: {command}"
                });
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public bool Abort()
        {
            // A link that is not connected has nothing to abort and returns true without a service
            // call.
            return !_isConnected || _service.Abort();
        }

        public void OnNewResponse(string message, DateTime timestamp)
        {
            // WCFServer prefixes a simulator exception's message with this text. A message such as
            // "Exception from Simulator: timeout" therefore goes to CommunicationError as an Error
            // instead of to NewResponse.
            if(message.StartsWith("Exception from Simulator:"))
            {
                CommunicationError?.Invoke(this, new CommunicationMessageEventArgs { SerialNumber=_serial, Code=0, Type=CommunicationMessageType.Error, Message = message});
                return;
            }
            NewResponse?.Invoke(this, new CommunicationMessageEventArgs{Message = message, Type = CommunicationMessageType.Response});
        }

        public void SetConnectionParameters(XmlElement parameters)
        {
        }

        public void SetConnectionParameters(string communicationProtocol)
        {
        }

        public string GetConnectionParameters() => string.Empty;

        /// <summary>
        /// Returns the controller of the simulator passed to the first constructor.
        /// </summary>
        ISimulatorController ISimulatorSupport.GetSimulatorController() => _simulator.Controller;

        private void StartWithServer(bool showUI, ISimulator simulator)
        {
            try
            {
                if (!_serverInitializer.IsRunning)
                {
                    _serverInitializer.Start(_applicationId + _serial, simulator);
                }
                if (showUI)
                {
                    // The handler is attached before the window thread starts, so a close of that
                    // window always reaches it.
                    _serverInitializer.WindowClosed += WCFStarter_WindowClosed;
                    _serverInitializer.ShowWindow(_serial, this);
                }
            }
            catch (Exception)
            {
                // If starting the host or showing the window throws, the starter is stopped before
                // the exception is passed on, so no half-started host or window thread is left.
                _serverInitializer.Stop();
                throw;
            }
        }

        /// <summary>
        /// When connected, the flag is cleared at once, and Disconnect and host closing run on a
        /// task, away from the window thread. Disconnect comes first so the client unsubscribes and
        /// stops the simulator while the host is still open. When not connected, a self-hosted host
        /// is closed directly. In both cases a Disconnected error follows.
        /// </summary>
        void WCFStarter_WindowClosed(object sender, EventArgs e)
        {
            if (_isConnected)
            {
                _isConnected = false;
                Task.Factory.StartNew(() =>
                {
                    this.Disconnect();
                    if(_startServer)
                        _serverInitializer.CloseHost();
                });
            }
            else if (_startServer)
            {
                _isConnected = false;
                _serverInitializer.CloseHost();
            }
            if(CommunicationError!=null)
                CommunicationError(this, new CommunicationMessageEventArgs
                {
                    SerialNumber = _serial,
                    Code = 0,
                    Type = CommunicationMessageType.Disconnected,
                    Message =  $"Simulator: {_serial} unplugged"
                });
        }

        private void StartWithoutServer()
        {
        }

        private void OpenChannel()
        {
            // A channel left by a failed Connect is released before it is replaced.
            _channel?.Abort();
            _context?.Abort();
            _context = new InstanceContext(this);
            // Ten-second open and close timeouts bound how long a dead server can stall Connect or
            // Disconnect. The receive timeout is unbounded, as it would fault the session when the
            // simulator sends no callback for that long.
            _channel = new DuplexChannelFactory<IWCFCommunication>(_context, new NetNamedPipeBinding
            {
                OpenTimeout = new TimeSpan(0,0,10),
                ReceiveTimeout = TimeSpan.MaxValue,
                CloseTimeout = new TimeSpan(0, 0, 10)
            },
            $"net.pipe://localhost/{_applicationId + _serial}");
            // CreateChannel returns the proxy without a call yet made, so pipe failures show up at
            // the first operation, Subscribe in Connect.
            _service = _channel.CreateChannel();
        }

        private void Dispose(bool disposing)
        {
            // Managed cleanup only when called from Dispose; the finalizer path does nothing. A link
            // still connected is disconnected first, and a started host and window are stopped.
            if(disposing && !_disposed)
            lock (_disposeLock)
            {
                // Disconnect takes the same lock again, which works because a thread may re-enter
                // a lock it already holds.
                if (_isConnected)
                    Disconnect();
                _disposed = true;
                _channel?.Close();
                _context?.Abort();
                if (_startServer)
                {
                    // Detaches from window closing before the window thread and host are stopped,
                    // so WCFStarter_WindowClosed does not run during teardown.
                    _serverInitializer.WindowClosed -= WCFStarter_WindowClosed;
                    _serverInitializer.Stop();
                }
            }
        }
    }
}
