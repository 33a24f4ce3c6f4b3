/*
 * Runs the simulator's WPF user interface. Main calls StartApp, which creates the application
 * object and blocks in Run until the application exits. CreateWindow builds a window whose view
 * model wraps the given communication and serial number, and it must be called on an STA thread.
 */
using System;
using System.Threading;
using System.Windows;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Simulator.ViewModels;

namespace Brimerel.MIP.Platform.Simulator
{
    class Program
    {
        public event EventHandler WindowClosed;
        private static AutoResetEvent _are = new AutoResetEvent(false);

        public static void StartApp(ISimulator simulator)
        {
            Console.WriteLine("Simulator starting");
            var application = new SimulatorApplication();
            Console.WriteLine("Simulator running");

            application.Exit += (s, e) =>
            {
            };
            application.Run();
        }

        public void CreateWindow(string serialNumber, IInstrumentCommunication communication)
        {
            var win = new SimulatorWindow();
            win.Content = new Views.SimulatorView();
            win.Closed += (s, e) =>
            {
                WindowClosed(win, null);
            };
            var viewModel = new SimulatorViewModel(communication, serialNumber);
            viewModel.Dispatcher = win.Dispatcher;
            win.DataContext = viewModel;
            win.WindowState = WindowState.Minimized;
            // ShowDialog runs the window's message loop on the calling thread and returns only
            // after the window closes. The Closed handler above raises WindowClosed with the
            // window as sender and null arguments.
            win.ShowDialog();
        }

        [STAThread]
        static void Main(string[] args)
        {
            StartApp(null);
        }
    }
}
