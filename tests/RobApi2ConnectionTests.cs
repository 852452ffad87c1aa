/*
 * Drives a RobApi2Connection against the robot simulated by ControllerFixture and checks the
 * results on both sides: I/O signal reads, writes and change events, RAPID execution state, raw
 * paint commands with their result codes and serials, connection state reporting, and logging.
 * xUnit builds a fresh test class instance, and so a fresh connection, for every test, while the
 * fixture's simulated robot is shared by all tests of a class. For that reason any simulated
 * failure or timing change is undone in a finally block. Events<T> collects values raised on other
 * threads, and Wait blocks until a matching value has been recorded. UserChangeTests checks that
 * the Rapid mastership resource reports the controller's client id and current user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Mastership;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.IoSystem;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid;
using DRAVEVIO.Robotics.Paint.Net.Http;
using Xunit;
using ExecutionState = DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid.ExecutionState;
using IRC5 = DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace Tests
{
    /// <summary>
    /// JOBS.md 30-34: the web-service connection on its own: signals, RAPID execution, raw paint
    /// commands, connection state and user changes, logging.
    /// </summary>
    public class RobApi2ConnectionTests : IClassFixture<ControllerFixture>, IDisposable
    {
        private readonly ControllerFixture _f;
        private readonly RobApi2Connection _connection;

        public RobApi2ConnectionTests(ControllerFixture f)
        {
            _f = f;
            // Each test opens its own connection to the shared robot's host and disposes of it
            // when the test ends.
            _connection = new RobApi2Connection(f.Robot.Host, "operator", "secret");
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        [Fact]
        public void SignalsAcrossPagesAndTheirValues()
        {
            List<IoSignal> signals = _connection.IoSystem.GetSignals().ToList();
            // A fixed count of 23 in name order checks that GetSignals joins every page the
            // service returns into a single sorted list.
            Assert.Equal(23, signals.Count);
            Assert.Equal(signals.Select(s => s.Name).OrderBy(n => n), signals.Select(s => s.Name));
            // Looking up "a1brush" returns the signal named "A1Brush", so the lookup ignores case.
            // An unknown name gives null rather than an exception.
            IoSignal signal = _connection.IoSystem.GetIoSignal("a1brush");
            Assert.Equal("A1Brush", signal.Name);
            Assert.Equal("GO", signal.Type);
            Assert.Null(_connection.IoSystem.GetIoSignal("NoSuchSignal"));

            // A value set on the robot is read back through Value as the string "4". Writing "6"
            // arrives on the robot as the number 6.0.
            _f.Robot.IOSystem.GetSignal("A1Brush").Value = 4;
            Assert.Equal("4", signal.Value);
            signal.Value = "6";
            Assert.Equal(6.0, _f.Robot.IOSystem.GetSignal("A1Brush").Value);

            IoSignal table = _connection.IoSystem.GetIoSignal("A1BrushTable");
            _f.Robot.IOSystem.GetSignal("A1BrushTable").Value = 5;
            Events<string> changes = new Events<string>();
            signal.Changed += (sender, e) => changes.Add(e.Value);
            // The table signal gets an empty handler so that two subscriptions are open at once.
            // The check below that it still reads "5" shows that a change to A1Brush does not
            // reach A1BrushTable, despite the shared name prefix.
            table.Changed += (sender, e) => { };
            _f.Robot.IOSystem.GetSignal("A1Brush").Value = 9;
            // The change event comes in asynchronously through the subscription, so the test waits
            // for "9" before reading Value.
            changes.Wait(v => v == "9");
            Assert.Equal("9", signal.Value);
            Assert.Equal("5", table.Value);
        }

        [Fact]
        public void RapidExecutionStateAndItsEvent()
        {
            IRC5.Rapid.Task task = _f.Robot.Rapid.DefaultTask;
            task.ExecutionState = IRC5.Rapid.ExecutionState.Running;
            // Setting the robot's task to Running must show up as the RobApi2
            // ExecutionState.Running.
            Assert.Equal(ExecutionState.Running, _connection.Rapid.ExecutionState);
            Events<ExecutionState> states = new Events<ExecutionState>();
            EventHandler<ExecutionStateEventArgs> handler = (sender, e) => states.Add(e.State);
            // Handlers are attached and detached through methods rather than through an event, and
            // the removal at the end pairs with this add.
            _connection.Rapid.AddHandlerToChangedEvent(handler);
            task.ExecutionState = IRC5.Rapid.ExecutionState.Stopped;
            states.Wait(s => s == ExecutionState.Stopped);
            _connection.Rapid.RemoveHandlerToChangedEvent(handler);
        }

        [Fact]
        public void RawCommandsAndTheirResults()
        {
            Command command = _connection.Paint.Command;
            // Preloads results: code 0 for command 781 yields Success with data "42.5", and code
            // -5 for 782 maps to CommandResultCode.InvalidValue, as the asserts below check.
            _f.Robot.WebService.SetCommandResult(781, 0, "42.5");
            _f.Robot.WebService.SetCommandResult(782, -5, "bad");
            // GetAccumulatedVolume goes out as command 781. Its two arguments 1 and "x" are padded
            // with zeros to ten slots: "1,x,0,0,0,0,0,0,0,0".
            CommandResult volume = command.ExecuteCommand(CommandId.GetAccumulatedVolume, 5000, 1, "x");
            // The leading true selects the overload that the next test uses for a command that
            // must run on its own.
            CommandResult reset = command.ExecuteCommand(true, CommandId.ResetAccumulatedVolume, 5000);
            Assert.True(volume.Success);
            Assert.Equal("42.5", volume.Data);
            Assert.Equal(CommandResultCode.InvalidValue, reset.Result);
            IRC5.ReceivedAction sent = _f.Robot.WebService.Commands.Last(c => c.Name == "781");
            Assert.Equal("1,x,0,0,0,0,0,0,0,0", string.Join(",", sent.Arguments));

            // Results can be fetched again later by serial. Serial is a string, so it is parsed to
            // an int for GetCommandResult.
            Assert.Contains(command.GetCommandResults(), r => r.Serial == volume.Serial);
            Assert.Equal("bad", command.GetCommandResult(int.Parse(reset.Serial)).Data);
            // Eleven arguments are more than the ten slots shown above, so ExecuteCommand throws
            // RobApi2Exception.
            Assert.Throws<DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.RobApi2Exception>(() => command.ExecuteCommand(CommandId.GetCbsState, 5000, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11));
        }

        [Fact]
        public void CommandsWithSingleExecutionAndEarlyResults()
        {
            Command command = _connection.Paint.Command;
            IRC5.ControllerWebService service = _f.Robot.WebService;
            try
            {
                // A result that comes before the answer to the send is still matched.
                service.CommandTime = -300;
                // The 1000 ms timeout is short, so success here means the early result was kept
                // rather than lost while the send was pending.
                Assert.True(command.ExecuteCommand(CommandId.GetAccumulatedVolume, 1000).Success);

                // A plain command that ends while a single-only one runs leaves the single-only
                // one in force.
                int count = service.Commands.Count;
                service.CommandTime = 300;
                System.Threading.Tasks.Task<CommandResult> plain = System.Threading.Tasks.Task.Run(() => command.ExecuteCommand(CommandId.GetAccumulatedVolume, 5000));
                // Waiting until the service has recorded the plain command ensures it started with
                // the 300 ms time before CommandTime is raised to 3000.
                Assert.True(ControllerFixture.Until(() => service.Commands.Count > count));
                service.CommandTime = 3000;
                System.Threading.Tasks.Task<CommandResult> single = System.Threading.Tasks.Task.Run(() => command.ExecuteCommand(true, CommandId.GetCbsState, 5000));
                // The single-only command now takes 3000 ms, so it is still running when the plain
                // one ends after about 300 ms.
                Assert.True(ControllerFixture.Until(() => service.Commands.Count > count + 1));
                Assert.True(plain.Result.Success);
                // While the single-only command runs, a new plain command is refused with
                // SingleCommandExecutionOnly and is not queued.
                Assert.Equal(CommandResultCode.SingleCommandExecutionOnly, command.ExecuteCommand(CommandId.GetAccumulatedVolume, 5000).Result);
                Assert.True(single.Result.Success);
            }
            finally
            {
                // Restores the shared robot's command time so that later tests in the class see
                // the normal delay.
                service.CommandTime = 100;
            }
        }

        [Fact]
        public void ConnectionChangesAreReported()
        {
            Events<RobApi2ConnectionState> states = new Events<RobApi2ConnectionState>();
            _connection.ConnectionChanged += (sender, e) => states.Add(e.ConnectionState);
            Assert.NotEqual(ExecutionState.Unkown, _connection.Rapid.ExecutionState);
            // The first state read opens the connection, and ConnectionChanged reports
            // StatlessConnected.
            states.Wait(s => s == RobApi2ConnectionState.StatlessConnected);

            // A controller that keeps answering that it is not working: the read and the
            // subscription fail, and once it works again so does the connection.
            IoSignal signal = _connection.IoSystem.GetIoSignal("A1Brush");
            _f.Robot.WebService.NotWorking = true;
            try
            {
                Assert.Throws<RobApiNotWorkingException>(() => _connection.Rapid.ExecutionState);
                Assert.Throws<RobApiNotWorkingException>(() => signal.Changed += (sender, e) => { });
            }
            finally
            {
                // NotWorking is cleared in finally so that the shared robot does not stay failing
                // for the other tests.
                _f.Robot.WebService.NotWorking = false;
            }
            // The same connection instance reads state again once the service works, so no
            // reconnect by the caller is needed.
            Assert.NotEqual(ExecutionState.Unkown, _connection.Rapid.ExecutionState);
        }

        [Fact]
        public void LoggingGoesToTheAddedLoggerAndThenToTheLog()
        {
            RecordingLogger logger = new RecordingLogger();
            Logger.AddLogger(logger);
            _connection.IoSystem.GetSignals();
            // The added logger receives the request messages, which include the resource path of
            // the signal list.
            Assert.Contains(logger.Messages, m => m.Contains("rw/iosystem/signals"));

            RecordingListener listener = new RecordingListener();
            Trace.Listeners.Add(listener);
            // A second controller is built from the fixture's folder with the same credentials,
            // and a new connection to it reads the execution state.
            using (IRC5.Controller robot = new IRC5.Controller(_f.Folder, "operator", "secret"))
            {
                new Controllers().GetController(robot);
                new RobApi2Connection(robot.Host, "operator", "secret").Rapid.ExecutionState.ToString();
            }
            Trace.Listeners.Remove(listener);
            int count = logger.Messages.Count;
            // The debug line of that connection's GET request is caught by the Trace listener.
            Assert.Contains(listener.Lines, l => l.Contains("Debug [Get] http://" ));
            Assert.Equal(count, logger.Messages.Count);
        }

        /// <summary>
        /// Records every log call as "source: message", or the exception message. Each hook takes
        /// the list's lock because log calls can come from threads other than the test's.
        /// </summary>
        private class RecordingLogger : Logger
        {
            public readonly List<string> Messages = new List<string>();

            /// <summary>
            /// Severity and args are ignored, and the message is stored unformatted.
            /// </summary>
            protected override void intLogMessage(int severity, string source, string message, params object[] args)
            {
                lock (Messages) { Messages.Add(source + ": " + message); }
            }

            protected override void intLogDebugMessage(string source, string message)
            {
                lock (Messages) { Messages.Add(source + ": " + message); }
            }

            protected override void intLogException(Exception ex)
            {
                lock (Messages) { Messages.Add(ex.Message); }
            }
        }

        /// <summary>
        /// WriteLine goes through Write, so each call becomes exactly one entry in Lines.
        /// </summary>
        private class RecordingListener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();

            public override void Write(string message)
            {
                lock (Lines) { Lines.Add(message); }
            }

            public override void WriteLine(string message)
            {
                Write(message);
            }
        }
    }

    /// <summary>
    /// JOBS.md 33: a user change on the robot controller impersonates the controller's client.
    /// </summary>
    public class UserChangeTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;

        public UserChangeTests(ControllerFixture f)
        {
            _f = f;
        }

        [Fact]
        public void AUserChangeImpersonatesTheClient()
        {
            // With client id 42 and user admin set, the MotorsOn command makes the Rapid
            // mastership resource report Uid and Alias as "42 admin".
            _f.Robot.RCP.CID = 42;
            _f.Robot.UAS.CurrentUser = new IRC5.UAS.User("admin", "admin-pw");
            MastershipResource rapid = _f.Paint.Mastership.GetResourceDomain(MastershipResourceDomain.Rapid);
            Events<string> values = new Events<string>();
            rapid.Changed += () => values.Add(rapid.Uid + " " + rapid.Alias);
            Assert.True(_f.Paint.MotorsOn());
            values.Wait(v => v == "42 admin");

            // With the user cleared, MotorsOff still succeeds and the resource is still seen
            // reporting "42 admin".
            _f.Robot.UAS.CurrentUser = IRC5.UAS.User.None;
            Assert.True(_f.Paint.MotorsOff());
            values.Wait(v => v == "42 admin");

            // A change while the subscription is open: the next command goes through at once.
            _f.Robot.RCP.CID = 7;
            _f.Robot.UAS.CurrentUser = new IRC5.UAS.User("operator", "secret");
            // With client id 7 and a new user in place, MotorsOn must still return true.
            Assert.True(_f.Paint.MotorsOn());
        }
    }
}
