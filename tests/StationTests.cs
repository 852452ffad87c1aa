/*
 * Checks the paint station parts of the fixture's active material change, the Cbs colour-change
 * station and the Aes atomizer exchange, together with CyclestateRw6, which reads the cycle state
 * string from the simulated web service. Command tests take the service's command count first and
 * then compare the ids and arguments of the commands sent since that point. Signal tests set
 * values on the simulated I/O system and wait for the matching change events. GlobalStationFixture
 * appends a handler option to options.txt, so that Cbs uses the H1VertAxis and H1AngleAxis signals
 * instead of H1Brake, H1CalStatus and H1AngleAct.
 */
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cyclestate;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JOBS.md 18-21: cycle state, the colour-change station's commands and signals, the
    /// atomizer exchange.
    /// </summary>
    public class StationTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;
        private readonly MaterialChange _change;

        public StationTests(ControllerFixture f)
        {
            _f = f;
            // The material change is taken once per test instance, and all tests here use its Cbs
            // or Aex.
            _change = f.Paint.ActiveMaterialChange;
        }

        [Fact]
        public void CycleStateAndItsEvent()
        {
            ICyclestate cyclestate = new CyclestateRw6(_f.Paint);
            _f.Robot.WebService.CycleState = "mc_main";
            // The string "mc_main" maps to CyclestateState.Mc_main.
            Assert.Equal(CyclestateState.Mc_main, cyclestate.Cyclestate);
            Events<CyclestateState> states = new Events<CyclestateState>();
            cyclestate.CyclestateChanged += state => states.Add(state);
            _f.Robot.WebService.CycleState = "post_main";
            states.Wait(s => s == CyclestateState.Post_main);
            _f.Robot.WebService.CycleState = "Idle";
            // "Idle" is reported as Unknown.
            states.Wait(s => s == CyclestateState.Unknown);
        }

        [Fact]
        public void StationCommandsReachTheController()
        {
            Cbs cbs = _change.Cbs;
            int before = _f.Robot.WebService.Commands.Count;
            // ServoEnable and ServoDisable both send command 700. Their first argument is "0" for
            // enable and "1" for disable.
            Assert.True(cbs.ServoEnable());
            Assert.True(cbs.ServoDisable());
            Assert.True(cbs.ServoCalibrate());
            // ServoMoveLeftGripper(6) sends 712 with arguments "6", "2".
            Assert.Equal(CommandResultCode.Ok, cbs.ServoMoveLeftGripper(6));
            Assert.Equal(CommandResultCode.Ok, cbs.ArmVerticalUp());
            Assert.Equal(CommandResultCode.Ok, cbs.RightGripperClose());
            // StationLock(2) and StationUnlock(2) both send 713 with the station number first. The
            // second argument is "1" for lock and "2" for unlock.
            Assert.True(cbs.StationLock(2));
            Assert.True(cbs.StationUnlock(2));
            Assert.True(cbs.ResetAndRereadData());
            Assert.True(cbs.CbsSemiAutomaticMaintenanceOp(4));
            var sent = _f.CommandsSince(before);
            // Ten calls give ten ids in call order, so any call that sent nothing or sent twice
            // would shift the list.
            Assert.Equal(new[] { "700", "700", "702", "712", "710", "711", "713", "713", "705", "750" }, sent.Select(c => c.Name));
            Assert.Equal(new[] { "0", "1" }, new[] { sent[0].Arguments[0], sent[1].Arguments[0] });
            Assert.Empty(sent[2].Arguments);
            Assert.Equal(new[] { "6", "2" }, sent[3].Arguments.Take(2));
            Assert.Equal(new[] { "1", "2" }, sent[5].Arguments.Take(2));
            Assert.Equal(new[] { "2", "1" }, sent[6].Arguments.Take(2));
            Assert.Equal(new[] { "2", "2" }, sent[7].Arguments.Take(2));
        }

        [Fact]
        public void StationMovesPassSingleExecutionThroughAndFoldOtherFailures()
        {
            Cbs cbs = _change.Cbs;
            // LeftGripperOpen sends 711, the same id as RightGripperClose. A
            // SingleCommandExecutionOnly result is passed through unchanged.
            _f.Robot.WebService.SetCommandResult(711, (int)CommandResultCode.SingleCommandExecutionOnly, string.Empty);
            Assert.Equal(CommandResultCode.SingleCommandExecutionOnly, cbs.LeftGripperOpen());
            _f.Robot.WebService.SetCommandResult(711, (int)CommandResultCode.NotMaster, string.Empty);
            // Any other failure code, such as NotMaster, is folded into CommandFailed.
            Assert.Equal(CommandResultCode.CommandFailed, cbs.LeftGripperOpen());
            // Sets 711 back to success so that other tests on the shared robot get Ok.
            _f.Robot.WebService.SetCommandResult(711, 0, string.Empty);
        }

        [Fact]
        public void StationSignalsAndTheirEvents()
        {
            Cbs cbs = _change.Cbs;
            _f.Robot.IOSystem.GetSignal("H1CalStatus").Value = 1;
            _f.Robot.IOSystem.GetSignal("H1AngleAct").Value = 30.25;
            // H1CalStatus 1 maps to Point1Calibrated and 2 to Point2Calibrated, and H1AngleAct is
            // read as is.
            Assert.Equal(CbsCalibrationState.Point1Calibrated, cbs.CalStatus);
            Assert.Equal(30.25, cbs.AngleAct);

            Events<CbsCalibrationState> calibration = new Events<CbsCalibrationState>();
            Events<bool> brake = new Events<bool>();
            Events<double> angle = new Events<double>();
            cbs.CalStatusChanged += (sender, value) => calibration.Add(value);
            cbs.BrakeChanged += (sender, value) => brake.Add(value);
            cbs.AngleActChanged += (sender, value) => angle.Add(value);

            _f.Robot.IOSystem.GetSignal("H1CalStatus").Value = 2;
            Assert.Equal(CbsCalibrationState.Point2Calibrated, calibration.Wait(v => true));
            // Setting Brake writes 1.0 to H1Brake and raises BrakeChanged with true.
            cbs.Brake = true;
            Assert.True(brake.Wait(v => true));
            Assert.Equal(1.0, _f.Robot.IOSystem.GetSignal("H1Brake").Value);
            _f.Robot.IOSystem.GetSignal("H1AngleAct").Value = 12.7;
            Assert.Equal(12.7, angle.Wait(v => true));
            Assert.Equal(12.7, cbs.AngleAct);
            cbs.Enabled = true;
            Assert.True(cbs.Enabled);
        }

        [Fact]
        public void AtomizerExchangeCommandsReachTheController()
        {
            Aes aex = _change.Aex;
            int before = _f.Robot.WebService.Commands.Count;
            // ToApplicator2 goes out as 770 with "2", ForceDown as 771 with "12", and Unchuck as
            // 772 with "2".
            Assert.True(aex.MoveParkingUnit(AexParkingPosition.ToApplicator2));
            Assert.True(aex.MoveCleaningUnit(AexCleaningPosition.ForceDown));
            Assert.True(aex.AtomizerChuckingControl(AexChuckingOperation.Unchuck));
            var sent = _f.CommandsSince(before);
            Assert.Equal(new[] { "770:2", "771:12", "772:2" }, sent.Select(c => c.Name + ":" + c.Arguments[0]));
        }
    }

    /// <summary>
    /// A controller with the station handler option, which uses the global signal set.
    /// </summary>
    public class GlobalStationFixture : ControllerFixture
    {
        protected override void Prepare(string folder)
        {
            // The handler option line added to the controller folder's options.txt makes Cbs use
            // the global signal set.
            File.AppendAllText(Path.Combine(folder, "options.txt"), "Compact CBS II Robot (Handler)\n");
        }
    }

    public class GlobalStationTests : IClassFixture<GlobalStationFixture>
    {
        private readonly GlobalStationFixture _f;

        public GlobalStationTests(GlobalStationFixture f)
        {
            _f = f;
        }

        [Fact]
        public void TheHandlerOptionSelectsTheGlobalSignals()
        {
            Cbs cbs = _f.Paint.ActiveMaterialChange.Cbs;
            Events<CbsCalibrationState> calibration = new Events<CbsCalibrationState>();
            Events<bool> brake = new Events<bool>();
            Events<double> angle = new Events<double>();
            Events<double> vertical = new Events<double>();
            cbs.CalStatusChanged += (sender, value) => calibration.Add(value);
            // In this mode CalStatusChanged reports NotApplicable as soon as a handler is
            // attached, with no signal change needed.
            Assert.Equal(CbsCalibrationState.NotApplicable, calibration.Wait(v => true));
            cbs.BrakeChanged += (sender, value) => brake.Add(value);
            cbs.AngleActChanged += (sender, value) => angle.Add(value);
            cbs.VertActChanged += (sender, value) => vertical.Add(value);

            // Brake = true sets both the vertical and the angle axis brake signals.
            cbs.Brake = true;
            Assert.Equal(1.0, _f.Robot.IOSystem.GetSignal("H1VertAxisBrake").Value);
            Assert.Equal(1.0, _f.Robot.IOSystem.GetSignal("H1AngleAxisBrake").Value);
            brake.Wait(v => v);
            _f.Robot.IOSystem.GetSignal("H1AngleAxisBrake").Value = 0;
            // Clearing only the angle-axis brake already makes BrakeChanged report false, so Brake
            // is true only while both are set.
            Assert.False(brake.Wait(v => true));
            _f.Robot.IOSystem.GetSignal("H1AngleAxisEn").Value = 1;
            // Enabled is true only once both axis enable signals are 1.
            Assert.False(cbs.Enabled);
            _f.Robot.IOSystem.GetSignal("H1VertAxisEn").Value = 1;
            Assert.True(cbs.Enabled);
            _f.Robot.IOSystem.GetSignal("H1AngleAxisActPos").Value = 33.5;
            Assert.Equal(33.5, angle.Wait(v => true));
            Assert.Equal(33.5, cbs.AngleAct);
            _f.Robot.IOSystem.GetSignal("H1VertAxisActPos").Value = 45.9;
            Assert.Equal(45.9, vertical.Wait(v => true));
            // The calibration state stays NotApplicable when axis positions change.
            Assert.Equal(CbsCalibrationState.NotApplicable, cbs.CalStatus);
        }
    }
}
