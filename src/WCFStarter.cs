/*
 * Owns a WCF service host for WCFServer on a named pipe, plus a background STA thread that shows
 * the simulator window. Start builds the host around a new WCFServer for the given simulator and
 * opens it. Stop ends the window thread and closes the host, while CloseHost closes only the host.
 * WindowClosed raises the window's close again so the owner can react.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Simulator
{
    public class WCFStarter
    {
        private ServiceHost _host;
        private Thread _windowThread;

        public bool IsRunning
        {
            get
            {
                if (_host == null)
                    return false;
                // A host that is still opening counts as running, so callers that check this first
                // do not start it again.
                return ( _host.State == CommunicationState.Opened || _host.State == CommunicationState.Opening );
            }
        }

        public event EventHandler WindowClosed;

        public void Start(string urlExtension, ISimulator simulator)
        {
            var baseAddress = new Uri($"net.pipe://localhost/{urlExtension}");
            var namedPipeBinding = new NetNamedPipeBinding();
            var service = new WCFServer(simulator);
            _host = new ServiceHost(service, baseAddress);
            _host.AddServiceEndpoint(typeof(IWCFCommunication), namedPipeBinding, string.Empty);
            _host.Open();
        }

        public void Stop()
        {
            if (_windowThread != null)
                _windowThread.Abort();
            // No host to close if Start never assigned one, for example when the address or
            // binding setup failed first.
            if (_host != null && _host.State != CommunicationState.Closed)
                _host.Close();
        }

        public void ShowWindow(string serial, IInstrumentCommunication communication)
        {
            // Each starter starts at most one window thread, and later calls are ignored.
            if (_windowThread != null)
                return;

            _windowThread = new Thread(new ThreadStart(() =>
            {
                var program = new Program();
                program.WindowClosed += (s, e) =>
                {
                    WindowClosed(s, e);
                };
                program.CreateWindow(serial, communication);
            }));
            _windowThread.IsBackground = true;
            _windowThread.SetApartmentState(ApartmentState.STA);
            _windowThread.Start();
        }

        internal void CloseHost()
        {
            if (_host.State != CommunicationState.Closed)
                _host.Close();
        }
    }
}
