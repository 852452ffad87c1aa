/*
 * Tests the active mechanical unit. Its status is derived from the web service cycle state and the
 * default Rapid task's execution state, and its program and option come from Rapid variables. Its
 * error is the RobotError signal, and its program catalogue is built from the mapping files and
 * the program folder, including program deletion. A second fixture rewrites ProgramIndex.txt
 * before the controller is built, so its test sees a mapping line with a suffix.
 */
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using Xunit;
using IRC5 = DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace Tests
{
    /// <summary>
    /// JOBS.md 4-7: the active unit's status, program, option, error and program catalogue.
    /// </summary>
    public class MechanicalUnitTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;
        private readonly MechanicalUnit _unit;

        public MechanicalUnitTests(ControllerFixture f)
        {
            _f = f;
            _unit = f.Paint.ActiveMechanicalUnit;
        }

        [Fact]
        public void StatusCombinesCycleStateAndRapidExecution()
        {
            Events<Status> statuses = new Events<Status>();
            _unit.StatusChanged += (sender, status) => statuses.Add(status);
            IRC5.Rapid.Task task = _f.Robot.Rapid.DefaultTask;

            // Pairs walked below: pre_main with a running task gives ExecutingJob, with a stopped
            // task StoppedInJob. Idle with a stopped task gives Stopped, with a running task
            // ExecutingIdle. Inhibited gives Disabled.
            _f.Robot.WebService.CycleState = "pre_main";
            task.ExecutionState = IRC5.Rapid.ExecutionState.Running;
            statuses.Wait(s => s == Status.ExecutingJob);
            task.ExecutionState = IRC5.Rapid.ExecutionState.Stopped;
            statuses.Wait(s => s == Status.StoppedInJob);
            _f.Robot.WebService.CycleState = "idle";
            statuses.Wait(s => s == Status.Stopped);
            task.ExecutionState = IRC5.Rapid.ExecutionState.Running;
            statuses.Wait(s => s == Status.ExecutingIdle);
            Assert.Equal(Status.ExecutingIdle, _unit.Status);
            _f.Robot.WebService.CycleState = "inhibited";
            statuses.Wait(s => s == Status.Disabled);

            // Both sources change together, as when a program starts or ends: the unit settles
            // on the status of the last pair.
            for (int round = 0; round < 25; round++)
            {
                // Each round flips both sources together. The sleep after Until confirms that no
                // late update from the first of the pair overwrites the status the pair settles
                // on.
                bool start = round % 2 == 0;
                _f.Robot.WebService.CycleState = start ? "in_module" : "idle";
                task.ExecutionState = start ? IRC5.Rapid.ExecutionState.Running : IRC5.Rapid.ExecutionState.Stopped;
                Status expected = start ? Status.ExecutingJob : Status.Stopped;
                Assert.True(ControllerFixture.Until(() => _unit.Status == expected));
                System.Threading.Thread.Sleep(50);
                Assert.Equal(expected, _unit.Status);
            }
        }

        [Fact]
        public void ProgramAndOptionFollowTheRapidData()
        {
            IRC5.Rapid.Task task = _f.Robot.Rapid.DefaultTask;
            task.GetVariable("nProgramIndex").Value = "1";
            // Index 1 has the alias Bumper; 5 has none and is named M5; 0 gives a null program.
            Assert.Equal("Bumper", _unit.Program.Name);

            Events<Program> programs = new Events<Program>();
            Events<int> options = new Events<int>();
            _unit.ProgramChanged += (sender, program) => programs.Add(program);
            _unit.OptionChanged += (sender, option) => options.Add(option);
            task.GetVariable("nProgramIndex").Value = "5";
            Assert.Equal("M5", programs.Wait(p => true).Name);
            task.GetVariable("nProgramIndex").Value = "0";
            Assert.Null(programs.Wait(p => true));
            task.GetVariable("nOption1").Value = "3";
            Assert.Equal(3, options.Wait(o => true));
            Assert.Equal(3, _unit.Option);
        }

        [Fact]
        public void ErrorIsTheRobotErrorSignal()
        {
            IRC5.IOSystem.IOSignal signal = _f.Robot.IOSystem.GetSignal("RobotError");
            // Writing the property sets the signal to 1, and clearing the signal raises
            // ErrorChanged and reads back false.
            _unit.Error = true;
            Assert.Equal(1.0, signal.Value);

            Events<bool> errors = new Events<bool>();
            _unit.ErrorChanged += (sender, error) => errors.Add(error);
            signal.Value = 0;
            Assert.False(errors.Wait(e => true));
            Assert.False(_unit.Error);
        }

        [Fact]
        public void ProgramsComeFromTheMappingsAndTheProgramFiles()
        {
            Assert.Equal(_f.Folder + "/HOME/Programs/", _unit.ProgramPath);
            // Only indexes below 10 are checked because another test briefly adds M12.mod. The
            // names show each source: aliases for 1 and 2, the module for 5, and the index
            // mapping's path for 7.
            var programs = _unit.Programs.Where(p => p.Index < 10).ToList();
            Assert.Equal(new[] { 1, 2, 5, 7 }, programs.Select(p => p.Index));
            Assert.Equal(new[] { "Bumper", "Hood", "M5", "HOME:/Programs/Door.mod" }, programs.Select(p => p.Name));
            Assert.Equal("M5", programs[2].Module);

            Program hood = programs[1];
            // Deletion removes both the program file and its alias line.
            _unit.DeleteProgram(hood);
            Assert.False(File.Exists(hood.Path));
            Assert.DoesNotContain(_unit.Programs, p => p.Index == 2);
            Assert.DoesNotContain("Hood", File.ReadAllText(_f.Folder + "/HOME/Mappings/ProgramAlias.txt"));

            // Door.mod is created so that deleting program 7, known only by its mapped path, has a
            // file to remove.
            File.WriteAllText(_f.Folder + "/HOME/Programs/Door.mod", "MODULE Door\nENDMODULE\n");
            _unit.DeleteProgram(_unit.GetProgram(7));
            Assert.False(File.Exists(_f.Folder + "/HOME/Programs/Door.mod"));
        }

        [Fact]
        public void ProgramNamesFallBackFromAliasToIndexMappingToModuleToNumber()
        {
            Assert.Null(_unit.GetProgram(0));
            // Index 9 has no alias, mapping or module, so both path and name fall back to M9 and
            // the module is empty.
            Program unmapped = _unit.GetProgram(9);
            Assert.Equal("M9", unmapped.Path);
            Assert.Equal("M9", unmapped.Name);
            Assert.Equal(string.Empty, unmapped.Module);

            // A module file named M12.mod adds program 12, while notes.txt must not add any
            // program. The file is deleted afterwards so the other tests' program lists stay
            // unchanged.
            File.WriteAllText(_f.Folder + "/HOME/Programs/M12.mod", "MODULE M12\nENDMODULE\n");
            File.WriteAllText(_f.Folder + "/HOME/Programs/notes.txt", "not a program");
            Assert.Equal("M12", _unit.Programs.Single(p => p.Index == 12).Name);
            File.Delete(_f.Folder + "/HOME/Programs/M12.mod");
            // Two lookups of the same index must compare equal.
            Assert.Equal(_unit.GetProgram(1), _unit.GetProgram(1));
        }
    }

    /// <summary>
    /// An index mapping line with a comma-separated suffix after the path.
    /// </summary>
    public class SuffixedProgramIndexFixture : ControllerFixture
    {
        protected override void Prepare(string folder)
        {
            // Written in Prepare, before the controller is created from the folder, so the unit
            // reads this line from the start; ",1" is the suffix after the path.
            File.WriteAllText(folder + "/HOME/Mappings/ProgramIndex.txt", "7,HOME:/Programs/Door.mod,1\n");
        }
    }

    public class SuffixedProgramIndexTests : IClassFixture<SuffixedProgramIndexFixture>
    {
        private readonly MechanicalUnit _unit;

        public SuffixedProgramIndexTests(SuffixedProgramIndexFixture f)
        {
            _unit = f.Paint.ActiveMechanicalUnit;
        }

        [Fact]
        public void GetProgramTakesThePathBeforeTheSuffixAsProgramsDoes()
        {
            // Both the catalogue and the single lookup must cut the path at the comma before the
            // suffix.
            Assert.Equal("HOME:/Programs/Door.mod", _unit.Programs.Single(p => p.Index == 7).Path);
            Assert.Equal("HOME:/Programs/Door.mod", _unit.GetProgram(7).Path);
        }
    }
}
