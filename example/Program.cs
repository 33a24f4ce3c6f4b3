using System;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Simulator;
using Brimerel.MIP.Platform.Stubs;

namespace Example
{
    /// <summary>
    /// Does the hosting platform's part: creates one link over the instrument stand-in for the
    /// serial given, connects it and sends each line read from standard input as a command.
    /// Usage: Example.exe SERIAL [wcf] [ui]
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var serial = args[0];
            var useWcf = Array.IndexOf(args, "wcf") > 0;
            var showUI = Array.IndexOf(args, "ui") > 0;
            var instrument = new SimulatedInstrument();
            IInstrumentCommunication link = useWcf
                ? new WCFCommunication("Example", serial, instrument, startServer: true, showUI: showUI)
                : (IInstrumentCommunication)new SimulatedCommunication(serial, instrument, showUI);
            link.NewCommand += (s, e) => Console.WriteLine($"NewCommand: {Trim(e.Message)}");
            link.NewResponse += (s, e) => Console.WriteLine($"NewResponse: {Trim(e.Message)}");
            link.CommunicationError += (s, e) => Console.WriteLine($"CommunicationError ({e.Type}): {Trim(e.Message)}");

            Console.WriteLine($"Connect: {link.Connect(1, serial)}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!link.SendCommand(line + "\n"))
                    Console.WriteLine($"Not sent: {line}");
            }
            link.Disconnect();
            link.Dispose();
        }

        static string Trim(string message) => message.TrimEnd('\r', '\n');
    }
}
