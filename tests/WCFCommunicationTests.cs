/*
 * Tests the WCF link with its server not started, by calling its response callback directly and by
 * sending with no channel open. Also checks that WCFStarter reports running after Start and
 * stopped after Stop.
 */
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Stubs;
using Xunit;

namespace Brimerel.MIP.Platform.Simulator.Tests
{
    public class WCFCommunicationTests
    {
        [Fact]
        public void ServerExceptionsAreErrorsAndOtherMessagesResponses()
        {
            var link = new WCFCommunication("App", "SN4", new SimulatedInstrument(), startServer: false, showUI: false);
            var errors = new List<CommunicationMessageEventArgs>();
            var responses = new List<CommunicationMessageEventArgs>();
            link.CommunicationError += (s, e) => errors.Add(e);
            link.NewResponse += (s, e) => responses.Add(e);

            // Text beginning "Exception from Simulator:" is expected only as a CommunicationError
            // of type Error. Any other text should come out unchanged as a NewResponse of type
            // Response.
            link.OnNewResponse("Exception from Simulator: broken", System.DateTime.UtcNow);
            link.OnNewResponse("0 1.5\r\n", System.DateTime.UtcNow);

            Assert.Equal(CommunicationMessageType.Error, Assert.Single(errors).Type);
            var response = Assert.Single(responses);
            Assert.Equal("0 1.5\r\n", response.Message);
            Assert.Equal(CommunicationMessageType.Response, response.Type);
        }

        [Fact]
        public void SendWithoutChannelReportsAnError()
        {
            var link = new WCFCommunication("App", "SN5", new SimulatedInstrument(), startServer: false, showUI: false);
            var errors = new List<CommunicationMessageEventArgs>();
            link.CommunicationError += (s, e) => errors.Add(e);

            // With startServer false there is no channel, so the send fails and raises one Error
            // event naming the link's serial, SN5.
            Assert.False(link.SendCommand("MEAS?\n"));

            var error = Assert.Single(errors);
            Assert.Equal(CommunicationMessageType.Error, error.Type);
            Assert.Equal("SN5", error.SerialNumber);
        }

        [Fact]
        public void StarterOpensAndClosesItsHost()
        {
            var starter = new WCFStarter();

            // Start is given a name and the instrument to serve, and IsRunning must be true
            // afterwards and false after Stop.
            starter.Start("WCFStarterTests", new SimulatedInstrument());
            Assert.True(starter.IsRunning);

            starter.Stop();
            Assert.False(starter.IsRunning);
        }
    }
}
