/*
 * Drives SimulatorViewModel over both link kinds. With a WCFCommunication it is a simulator panel
 * that sets status codes and result data on the instrument the link was given. With a
 * SimulatedCommunication it is a command monitor. The first test starts the stub itself and
 * listens on the stub's NewResponse, so no link connection is used.
 */
using System.Collections.Generic;
using Brimerel.MIP.Platform.Stubs;
using Brimerel.MIP.Platform.Simulator.ViewModels;
using Xunit;

namespace Brimerel.MIP.Platform.Simulator.Tests
{
    public class SimulatorViewModelTests
    {
        [Fact]
        public void SimulatorSupportDrivesTheInstrument()
        {
            var instrument = new SimulatedInstrument();
            instrument.SetMeasurementResults(new[] { 7.0 });
            var link = new WCFCommunication("App", "SN2", instrument, startServer: false, showUI: false);
            var viewModel = new SimulatorViewModel(link, "SN2");
            var responses = new List<string>();
            instrument.NewResponse += (s, e) => responses.Add(e.Message);
            instrument.Start(1, "SN2");

            Assert.Equal("Simulator: SN2", viewModel.Title);
            Assert.True(viewModel.ShowSimulatorControls);
            Assert.Equal("Random", viewModel.SelectedResultDataSource.Text);
            instrument.SendCommand("MEAS?\n");
            // 7.0 was queued before the view model was built, but the Random source is selected by
            // default, so the answer must not carry that value.
            Assert.NotEqual("0 7\r\n", responses[0]);

            viewModel.SetNextCommandStatusCommand.Execute(5);
            instrument.SendCommand("MEAS?\n");
            instrument.SendCommand("MEAS?\n");
            // Status 5 applies to one answer only, because the stub resets its status to 0 after
            // each response.
            Assert.StartsWith("5 ", responses[1]);
            Assert.StartsWith("0 ", responses[2]);

            var file = new ResultDataSourceViewModel(DataSourceType.ResultFile) { ResultData = new[] { 1.5, 2.5 } };
            // Choosing a result-file source hands its values to the instrument, which answers them
            // in order from the first. Responses 3 and 4 are therefore 1.5 and then 2.5.
            viewModel.ResultDataSourceChangedCommand.Execute(file);
            instrument.SendCommand("MEAS?\n");
            instrument.SendCommand("MEAS?\n");
            Assert.Equal(new[] { "0 1.5\r\n", "0 2.5\r\n" }, responses.GetRange(3, 2));
        }

        [Fact]
        public void MonitorSendsTheInstrumentCommandAndAbort()
        {
            var instrument = new SimulatedInstrument();
            var link = new SimulatedCommunication("SN3", instrument, showUI: false);
            var viewModel = new SimulatorViewModel(link, "SN3");
            var commands = new List<string>();
            link.NewCommand += (s, e) => commands.Add(e.Message);

            Assert.Equal("Monitor: SN3", viewModel.Title);
            Assert.False(viewModel.ShowSimulatorControls);

            // A non-empty command is sent with "\n" appended and the box is cleared. The empty
            // command is expected to send nothing, and abort sends "\x1b", so exactly two commands
            // are seen.
            viewModel.InstrumentCommand = "MEAS?";
            viewModel.ExecuteCommandCommand.Execute(viewModel.InstrumentCommand);
            Assert.Equal(string.Empty, viewModel.InstrumentCommand);
            viewModel.ExecuteCommandCommand.Execute(string.Empty);
            viewModel.AbortCommandCommand.Execute(null);

            Assert.Equal(new[] { "MEAS?\n", "\x1b" }, commands);
        }
    }
}
