/*
 * Adapts an in-process simulator to the instrument communication interface. Commands go straight
 * to the simulator and are echoed as NewCommand, and the simulator's responses are raised again as
 * NewResponse of type Response. When a UI is requested, a background STA thread shows the
 * simulator window. Closing that window marks the link disconnected, runs Disconnect on a task and
 * reports a Disconnected CommunicationError. Disconnect and Dispose share a lock, so Disconnect
 * makes no simulator call once disposal has completed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Simulator
{
    public class SimulatedCommunication : IInstrumentCommunication
    {
        private readonly string _serial;
        private readonly ISimulator _simulator;
        private bool _disposed;
        private Thread _windowThread;
        private object _disposeLock = new object();

        public SimulatedCommunication(string serial, ISimulator simulator, bool showUI = true)
        {
            _simulator = simulator;
            _serial = serial;
            // Subscribed until Dispose, so responses are relayed even before Connect or after
            // Disconnect.
            _simulator.NewResponse += Simulator_NewResponse;
            if(showUI)
                ShowSimulatorWindow(_serial, this);
        }

        public event EventHandler<CommunicationMessageEventArgs> NewCommand;
        public event EventHandler<CommunicationMessageEventArgs> NewResponse;
        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;
        
        public bool IsConnected { get; private set; }

        public bool Connect(short productId, string serialNumber, bool sendErrorEvent = true)
        {
            // Returns true without restarting the simulator when already connected. Otherwise the
            // simulator's start result becomes the connection state.
            if (IsConnected)
                return true;
            IsConnected = _simulator.Start(productId, serialNumber);
            return IsConnected;
        }

        public void Disconnect()
        {
            // The flag is cleared before the lock, so IsConnected reads false at once, even when
            // the call then returns early because the object is disposed.
            IsConnected = false;
            lock(_disposeLock)
            {
                if (_disposed)
                    return;

                _simulator.Stop();
                // Ends the window thread started by ShowSimulatorWindow, if there is one.
                StopSimulatorWindow();
            }
        }

        public bool SendCommand(string command)
        {
            // The simulator's result is returned unchanged, and NewCommand is raised whatever that
            // result is.
            var error = _simulator.SendCommand(command);
            NewCommand?.Invoke(this, new CommunicationMessageEventArgs { Message = command });
            return error;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Releases what Disconnect does and detaches from the simulator's responses; later
            // Disconnect calls become no-ops.
            Disconnect();
            lock (_disposeLock)
            {
                _disposed = true;
                _simulator.NewResponse -= Simulator_NewResponse;
            }
        }

        public bool Abort()
        {
            // A link that is not connected has nothing to abort, so this reports success without
            // calling the simulator.
            return !IsConnected || _simulator.Abort();
        }

        public void SetConnectionParameters(XmlElement parameters)
        {
        }

        public void SetConnectionParameters(string communicationProtocol)
        {
        }

        public string GetConnectionParameters() => string.Empty;

        public void StopSimulatorWindow()
        { 
            _windowThread?.Abort();
        }

        public void ShowSimulatorWindow(string serial, IInstrumentCommunication communication)
        {
            // Each instance starts at most one window thread, because the field is never cleared
            // and later calls return here.
            if (_windowThread != null)
                return;

            _windowThread = new Thread(new ThreadStart(() =>
            {
                var program = new Program();
                program.WindowClosed += (s, e) =>
                {
                    SimulatorWindow_Closed(s, e);
                };
                program.CreateWindow(serial, communication);
            }));
            // A background thread does not keep the process alive after the foreground threads
            // end, and WPF windows need an STA thread.
            _windowThread.IsBackground = true;
            _windowThread.SetApartmentState(ApartmentState.STA);
            _windowThread.Start();
        }

        void SimulatorWindow_Closed(object sender, EventArgs e)
        {
            // Disconnect runs on a separate task rather than on the window thread that raises this
            // handler, because Disconnect aborts that window thread.
            if (IsConnected)
            {
                IsConnected = false;
                Task.Factory.StartNew(() =>
                {
                    this.Disconnect();
                });
            }
            // The Disconnected error is raised whether or not a connection was open, with code 0
            // and the serial in the message.
            if (CommunicationError != null)
                CommunicationError(this, new CommunicationMessageEventArgs
                {
                    SerialNumber = _serial,
                    Code = 0,
                    Type = CommunicationMessageType.Disconnected,
                    Message = string.Format("Simulator: {0} unplugged", _serial)
                });
        }

        private void Simulator_NewResponse(object sender, CommunicationMessageEventArgs e)
        {
            // Only the message text is carried over from the simulator's event, and the type is
            // always Response.
            NewResponse?.Invoke(this, new CommunicationMessageEventArgs{Message = e.Message, Type = CommunicationMessageType.Response});
        }
    }
}
