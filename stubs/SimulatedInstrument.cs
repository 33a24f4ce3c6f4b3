// Stand-in for the hosting platform's simulated instrument (a device), which is not part of this
// project: it lets the links and the view model run. It answers each command with one line, the
// status code set for it, a space and the next measurement value, ended by CR LF.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Stubs
{
    public class SimulatedInstrument : ISimulator, ISimulatorController
    {
        const string AbortCommand = "\x1b";

        readonly Random _random = new Random();
        bool _running;
        double[] _values;
        int _nextValueIndex;
        int _nextStatusCode;

        public event EventHandler<CommunicationMessageEventArgs> NewResponse;

        public ISimulatorController Controller => this;

        public bool Start(short productId, string serialNumber)
        {
            _running = true;
            return true;
        }

        public void Stop()
        {
            _running = false;
        }

        public bool SendCommand(string command)
        {
            if (!_running)
                return false;
            if (command == AbortCommand)
                return true;

            var response = string.Format(CultureInfo.InvariantCulture, "{0} {1}\r\n", _nextStatusCode, NextValue());
            _nextStatusCode = 0;
            NewResponse?.Invoke(this, new CommunicationMessageEventArgs { Message = response, Type = CommunicationMessageType.Response });
            return true;
        }

        public bool Abort() => _running;

        public void SetMeasurementResults(IEnumerable<double> values)
        {
            _values = values?.ToArray();
            _nextValueIndex = 0;
        }

        public void SetNextCommandStatus(int statusCode)
        {
            _nextStatusCode = statusCode;
        }

        double NextValue()
        {
            if (_values == null || _values.Length == 0)
                return _random.NextDouble();
            return _values[_nextValueIndex++ % _values.Length];
        }
    }
}
