/*
 * Checks the paint controller the library hands out for a robot controller. The tests confirm that
 * one paint controller is kept per robot controller and that its execution state follows the
 * robot's controller state, cycle state and default Rapid task. They also check which commands its
 * methods send and with what arguments. Tests drive the fixture's robot controller and wait on
 * Events queues for the execution state events.
 */
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using Xunit;
using IRC5 = DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace Tests
{
    /// <summary>
    /// JOBS.md 1-3: the paint controller, its execution state and its commands.
    /// </summary>
    public class ControllerTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;

        public ControllerTests(ControllerFixture f)
        {
            _f = f;
        }

        [Fact]
        public void GetControllerGivesOnePaintControllerPerRobotController()
        {
            // A fresh Controllers instance must return the same object, so the lookup is shared
            // across instances; a separate robot controller on the same folder gets its own paint
            // controller.
            Assert.Same(_f.Paint, new Controllers().GetController(_f.Robot));
            Assert.Same(_f.Robot, _f.Paint.RobotController);
            using (IRC5.Controller other = new IRC5.Controller(_f.Folder, "operator", "secret"))
            {
                Assert.NotSame(_f.Paint, new Controllers().GetController(other));
            }
        }

        [Fact]
        public void ExecutionStateFollowsTheControllerAndTheActiveUnit()
        {
            Events<ExecutionState> states = new Events<ExecutionState>();
            _f.Paint.ExecutionStateChanged += (sender, state) => states.Add(state);
            _f.Robot.State = IRC5.ControllerState.GuardStop;
            Assert.Equal(ExecutionState.GuardStop, states.Wait(s => true));

            // ExecutingJob needs cycle state in_module, a running default task and motors on.
            // Switching the cycle state to idle while the task keeps running must then yield
            // ExecutingIdle.
            _f.Robot.WebService.CycleState = "in_module";
            _f.Robot.Rapid.DefaultTask.ExecutionState = IRC5.Rapid.ExecutionState.Running;
            _f.Robot.State = IRC5.ControllerState.MotorsOn;
            // The three values change one at a time, so intermediate states may be raised first;
            // Wait drops them.
            states.Wait(s => s == ExecutionState.ExecutingJob);
            _f.Robot.WebService.CycleState = "idle";
            states.Wait(s => s == ExecutionState.ExecutingIdle);
            Assert.Equal(ExecutionState.ExecutingIdle, _f.Paint.ExecutionState);
        }

        [Theory]
        [InlineData(IRC5.ControllerState.Init, ExecutionState.Init)]
        [InlineData(IRC5.ControllerState.SystemFailure, ExecutionState.SysFail)]
        [InlineData(IRC5.ControllerState.EmergencyStop, ExecutionState.EmergencyStop)]
        [InlineData(IRC5.ControllerState.EmergencyStopReset, ExecutionState.EmergencyStopNotAcknowledged)]
        public void ControllerStopsAndFailuresTakePrecedenceOverTheUnit(IRC5.ControllerState state, ExecutionState expected)
        {
            // Each of these controller states must set the execution state directly, whatever the
            // unit is doing.
            _f.Robot.State = state;
            Assert.Equal(expected, _f.Paint.ExecutionState);
        }

        [Fact]
        public void CommandsReachTheControllerWithTheirArguments()
        {
            int before = _f.Robot.WebService.Commands.Count;
            Assert.True(_f.Paint.ErrorReset());
            Assert.True(_f.Paint.MotorsOn());
            Assert.True(_f.Paint.MotorsOff());
            Assert.True(_f.Paint.ProgramLoadAndExecute(5));
            var sent = _f.CommandsSince(before);
            Assert.Equal(new[] { "101", "110", "111", "400" }, sent.Select(c => c.Name));
            Assert.Empty(sent[0].Arguments);
            // ProgramLoadAndExecute(5) sends the program index first, followed by nine zeros.
            Assert.Equal(new[] { "5", "0", "0", "0", "0", "0", "0", "0", "0", "0" }, sent[3].Arguments);
        }

        [Fact]
        public void ACommandTheControllerFailsReportsFalse()
        {
            // -6 makes command 111 fail; the reset to 0 below keeps later tests on the shared
            // fixture succeeding.
            _f.Robot.WebService.SetCommandResult(111, -6, string.Empty);
            Assert.False(_f.Paint.MotorsOff());
            _f.Robot.WebService.SetCommandResult(111, 0, string.Empty);
        }
    }
}
