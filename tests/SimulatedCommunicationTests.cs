/*
 * Checks the simulated link against the SimulatedInstrument stub. The link should forward commands
 * and answers only while connected, and should stop the instrument on Disconnect or Dispose.
 */
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Stubs;
using Xunit;

namespace Brimerel.MIP.Platform.Simulator.Tests
{
    public class SimulatedCommunicationTests
    {
        [Fact]
        public void ConnectStartsTheInstrumentAndDisconnectStopsIt()
        {
            var instrument = new SimulatedInstrument();
            var link = new SimulatedCommunication("SN1", instrument, showUI: false);
            var commands = new List<string>();
            var responses = new List<CommunicationMessageEventArgs>();
            link.NewCommand += (s, e) => commands.Add(e.Message);
            link.NewResponse += (s, e) => responses.Add(e);
            instrument.SetMeasurementResults(new[] { 2.5 });

            // The send fails before Connect, yet NewCommand still fires, which is why commands
            // holds two entries below.
            Assert.False(link.SendCommand("MEAS?\n"));
            Assert.True(link.Connect(1, "SN1"));
            Assert.True(link.IsConnected);
            Assert.True(link.SendCommand("MEAS?\n"));

            Assert.Equal(new[] { "MEAS?\n", "MEAS?\n" }, commands);
            // The stub answers the one delivered command with status 0, since none was set, and
            // the queued 2.5, giving "0 2.5\r\n".
            var response = Assert.Single(responses);
            Assert.Equal("0 2.5\r\n", response.Message);
            Assert.Equal(CommunicationMessageType.Response, response.Type);

            link.Disconnect();
            Assert.False(link.IsConnected);
            Assert.False(link.SendCommand("MEAS?\n"));

            // Disposing without Disconnect stops the instrument and detaches the link.
            Assert.True(link.Connect(1, "SN1"));
            link.Dispose();
            Assert.False(link.IsConnected);
            // The stopped stub refuses the command. Once restarted it answers, but responses keeps
            // a single entry because the link no longer listens.
            Assert.False(instrument.SendCommand("MEAS?\n"));
            instrument.Start(1, "SN1");
            instrument.SendCommand("MEAS?\n");
            Assert.Single(responses);
        }

        [Fact]
        public void AbortReachesTheInstrumentOnlyWhenConnected()
        {
            var instrument = new SimulatedInstrument();
            var link = new SimulatedCommunication("SN1", instrument, showUI: false);

            // Abort on an unconnected link reports true. After connecting, stopping the stub makes
            // its Abort false, and the link passes that on.
            Assert.True(link.Abort());

            link.Connect(1, "SN1");
            instrument.Stop();
            Assert.False(link.Abort());
        }
    }
}
