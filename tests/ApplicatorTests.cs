/*
 * Exercises the active applicator of the fixture's paint controller. It covers the signals behind
 * its properties and their change events, the commands it sends, and how calibration results
 * become result codes. It also covers brush tables and brush factors taken through the process
 * system's singleton. Tests set signals or command results on the robot controller, then assert
 * what the applicator reports, waiting on Events queues for asynchronous notifications. Every test
 * in the class shares one fixture, so a changed command result is set back before the test ends.
 */
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.PIB;
using ici.ips;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JOBS.md 8-10: the applicator's signals, commands, brush device and brush factors.
    /// </summary>
    public class ApplicatorTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;
        private readonly Applicator _applicator;

        public ApplicatorTests(ControllerFixture f)
        {
            _f = f;
            _applicator = f.Paint.ActiveMechanicalUnit.ActiveApplicator;
        }

        [Fact]
        public void SignalsAndTheirEvents()
        {
            Events<int> brushes = new Events<int>();
            Events<int> tables = new Events<int>();
            Events<bool> enabled = new Events<bool>();
            Events<bool> errors = new Events<bool>();
            _applicator.BrushChanged += (sender, value) => brushes.Add(value);
            _applicator.BrushTableChanged += (sender, value) => tables.Add(value);
            _applicator.EnabledChanged += (sender, value) => enabled.Add(value);
            _applicator.ErrorChanged += (sender, value) => errors.Add(value);

            // Brush and table are driven from the controller side, while Enabled and Error are
            // written on the applicator, so both directions are covered: signal to property and
            // event, and property to signal.
            _f.Robot.IOSystem.GetSignal("A1Brush").Value = 7;
            _f.Robot.IOSystem.GetSignal("A1BrushTable").Value = 3;
            _applicator.Enabled = true;
            _applicator.Error = true;
            // Each Wait takes the first queued value, so the first event after subscribing must
            // already carry the new value.
            Assert.Equal(7, brushes.Wait(v => true));
            Assert.Equal(3, tables.Wait(v => true));
            Assert.True(enabled.Wait(v => true));
            Assert.True(errors.Wait(v => true));
            Assert.Equal(7, _applicator.Brush);
            Assert.Equal(3, _applicator.BrushTable);
            Assert.Equal(1.0, _f.Robot.IOSystem.GetSignal("A1Enable").Value);
            Assert.Equal(1.0, _f.Robot.IOSystem.GetSignal("A1Error").Value);
        }

        [Fact]
        public void CommandsReachTheController()
        {
            int before = _f.Robot.WebService.Commands.Count;
            Assert.True(_applicator.Enable());
            Assert.True(_applicator.Disable());
            Assert.Equal(CommandResultCode.Ok, _applicator.CalibrateRotationSensor());
            var sent = _f.CommandsSince(before);
            // Enable, Disable and CalibrateRotationSensor are expected as commands 302, 303 and
            // 355 in call order.
            Assert.Equal(new[] { "302", "303", "355" }, sent.ConvertAll(c => c.Name));
            Assert.Equal("1", sent[2].Arguments[0]);
        }

        [Fact]
        public void AFailedCalibrationReportsTheCodeInItsData()
        {
            // With result -1 the code is read from the data: a last field of -5 maps to
            // InvalidValue, while empty data gives the general CommandFailed.
            _f.Robot.WebService.SetCommandResult(355, -1, "355 1 0 -5");
            Assert.Equal(CommandResultCode.InvalidValue, _applicator.CalibrateRotationSensor());
            _f.Robot.WebService.SetCommandResult(355, -1, string.Empty);
            Assert.Equal(CommandResultCode.CommandFailed, _applicator.CalibrateRotationSensor());
            // Result 0 restores success for later calibrations on the shared fixture.
            _f.Robot.WebService.SetCommandResult(355, 0, string.Empty);
        }

        [Fact]
        public void BrushDeviceAndBrushFactors()
        {
            SignalBase flow = new SignalBase("Flow", 100);
            BrushDevice device = new BrushDevice(new BrushChannelInfo("Flow", flow));
            PIB.Instance.ActiveBrushDevice = device;
            Assert.Same(device, _applicator.ActiveBrushDevice);
            Assert.Equal(4, _applicator.SetBrushTable(4));
            Assert.Equal(4, device.BrushTable);

            Factor factor = new Factor();
            // From a base of 100, factor 20 gives 120, 150 stops at 200 rather than 250, -300
            // stops at 1, and 250 with the third argument true reaches 250; a channel the device
            // lacks gives false.
            Assert.True(factor.SetBrushFactor("Flow", 20));
            Assert.Equal(120, flow.Value);
            Assert.True(factor.SetBrushFactor("Flow", 150));
            Assert.Equal(200, flow.Value);
            Assert.True(factor.SetBrushFactor("Flow", -300));
            Assert.Equal(1, flow.Value);
            Assert.True(factor.SetBrushFactor("Flow", 250, true));
            Assert.Equal(250, flow.Value);
            Assert.False(factor.SetBrushFactor("Atom", 5));
        }
    }
}
