/*
 * Exercises the active material change. The catalogue comes from the MaterialAlias mapping file,
 * and the current and pending material come from Rapid variables. The tests also cover the load,
 * resume and cancel commands, status derived from the mc engine state, the supply error signal,
 * cavity lists and the mc engine state object. Tests change files, Rapid variables, signals and
 * web service values on the fixture's robot controller, then read properties or wait on Events
 * queues. The mapping test writes the sample file back so later tests see the three sample
 * materials.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cavity;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.McEngineState;
using Xunit;
using IRC5 = DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace Tests
{
    /// <summary>
    /// JOBS.md 11-17: materials, material change commands and state, cavities, mc engine state.
    /// </summary>
    public class MaterialChangeTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;
        private readonly MaterialChange _change;

        public MaterialChangeTests(ControllerFixture f)
        {
            _f = f;
            _change = f.Paint.ActiveMaterialChange;
        }

        [Fact]
        public void MaterialCatalogueComesFromTheAliasMapping()
        {
            Assert.Equal(new[] { "Red", "Blue", "White" }, _change.Materials.Select(m => m.Name));
            // The sample maps indexes 1, 2 and 4, so index 3 is free and GetMaterial(3) returns
            // null.
            Assert.Equal(new[] { 1, 2, 4 }, _change.Materials.Select(m => m.Index));
            Assert.Equal("White", _change.GetMaterial(4).Name);
            Assert.Null(_change.GetMaterial(3));
            // Two lookups of index 4 must collapse to one set entry.
            Assert.Single(new HashSet<Material> { _change.GetMaterial(4), _change.GetMaterial(4) });
            Assert.True(_change.IsIndexInUse(2));
            Assert.False(_change.IsIndexInUse(3));
            // The lowest free index is expected: 0 with the sample's 1, 2, 4, and 3 after the
            // rewrite below takes 0, 1 and 2.
            Assert.Equal(0, _change.GetUnusedIndex());
            Assert.Equal(_f.Folder + "/HOME/mcdata/", _change.Path);
        }

        [Fact]
        public void MappingFileChangesAndLineFormat()
        {
            var file = _f.Robot.FileServices.GetFile(_f.Folder + "/HOME/Mappings/MaterialAlias.txt");
            string sample = File.ReadAllText(file.Path);
            // Reading the catalogue before the rewrite means the names below can only come from
            // the file change being picked up.
            Assert.Equal(3, _change.Materials.Count);
            // Line rules: everything after the first comma is the name, commas included. A
            // non-numeric index or a line with no comma is dropped, and spaces around the index
            // are allowed. A repeated index keeps its first entry, so 2 stays Blue, not Twice.
            DRAVEVIO.Robotics.Paint.IO.FileServices.File.WriteAllText(file, "0,Base\r\n1,Red, glossy\r\nx,Bad\r\n2\r\n 2 ,Blue\r\n2,Twice\r\n");
            Assert.Equal(new[] { "Base", "Red, glossy", "Blue" }, _change.Materials.Select(m => m.Name));
            Assert.Equal(3, _change.GetUnusedIndex());
            DRAVEVIO.Robotics.Paint.IO.FileServices.File.WriteAllText(file, sample);
        }

        [Fact]
        public void CurrentAndPendingMaterialFollowTheRapidData()
        {
            IRC5.Rapid.Task task = _f.Robot.Rapid.DefaultTask;
            task.GetVariable("nMaterialIndex").Value = "1";
            task.GetVariable("nSelMtrlIndex").Value = "2";
            // nMaterialIndex gives the current material and nSelMtrlIndex the pending one.
            Assert.Equal("Red", _change.Material.Name);
            Assert.Equal("Blue", _change.PendingMaterial.Name);

            Events<Material> current = new Events<Material>();
            Events<Material> pending = new Events<Material>();
            _change.MaterialChanged += (sender, material) => current.Add(material);
            _change.PendingMaterialChanged += (sender, material) => pending.Add(material);
            task.GetVariable("nMaterialIndex").Value = "2";
            task.GetVariable("nSelMtrlIndex").Value = "9";
            Assert.Equal("Blue", current.Wait(m => true).Name);
            // Index 9 is not in the catalogue, so the pending material arrives as null.
            Assert.Null(pending.Wait(m => true));
        }

        [Fact]
        public void MaterialChangeCommandsReachTheController()
        {
            int before = _f.Robot.WebService.Commands.Count;
            Assert.True(_change.LoadMaterial(4));
            // The extra arguments become the second and third command arguments, with true sent as
            // 1; the short form sends 0 and 0.
            Assert.True(_change.LoadMaterial(2, true, 3));
            Assert.True(_change.Resume());
            Assert.True(_change.Cancel());
            var sent = _f.CommandsSince(before);
            Assert.Equal(new[] { "401", "401", "203", "204" }, sent.Select(c => c.Name));
            Assert.Equal(new[] { "4", "0", "0" }, sent[0].Arguments.Take(3));
            Assert.Equal(new[] { "2", "1", "3" }, sent[1].Arguments.Take(3));

            // A failing result of -7 makes LoadMaterial return false; the next line restores
            // success for the shared fixture.
            _f.Robot.WebService.SetCommandResult(401, -7, string.Empty);
            Assert.False(_change.LoadMaterial(4));
            _f.Robot.WebService.SetCommandResult(401, 0, string.Empty);
        }

        [Fact]
        public void StatusFollowsTheMcEngineAndTheMcTasks()
        {
            Events<Status> statuses = new Events<Status>();
            _change.StatusChanged += (sender, status) => statuses.Add(status);
            // Engine states map as change to ExecutingJob, suspend to Stopped and idle to
            // ExecutingIdle.
            _f.Robot.WebService.McEngineState = "change";
            statuses.Wait(s => s == Status.ExecutingJob);
            _f.Robot.WebService.McEngineState = "suspend";
            statuses.Wait(s => s == Status.Stopped);
            _f.Robot.WebService.McEngineState = "idle";
            statuses.Wait(s => s == Status.ExecutingIdle);
            // A running mc task while the engine is idle must leave the status at ExecutingIdle.
            _f.Robot.Rapid.Tasks.Single(t => t.Name == "mctask1").ExecutionState = IRC5.Rapid.ExecutionState.Running;
            Assert.Equal(Status.ExecutingIdle, statuses.Wait(s => true));
        }

        [Fact]
        public void ErrorIsTheMaterialSupplyErrorSignal()
        {
            Events<bool> errors = new Events<bool>();
            _change.ErrorChanged += (sender, error) => errors.Add(error);
            _f.Robot.IOSystem.GetSignal("MtrlSupplyError").Value = 1;
            Assert.True(errors.Wait(e => true));
            // Clearing the property also raises ErrorChanged, just as the signal change from the
            // controller side did.
            _change.Error = false;
            Assert.False(errors.Wait(e => true));
        }

        [Fact]
        public void CavitiesCarryTheirMaterialNames()
        {
            Events<IEnumerable<ICavityItem>> changes = new Events<IEnumerable<ICavityItem>>();
            _change.Cavity.CavityChanged += cavities => changes.Add(cavities);
            // Cavity materials are resolved against the catalogue: 4 names White, while 3, which
            // is absent, gives an empty name rather than null.
            _f.Robot.WebService.SetCavities(
                new Dictionary<string, string> { { "no", "1" }, { "name", "Left" }, { "material", "4" }, { "cleaned", "1" }, { "sequence", "A" } },
                new Dictionary<string, string> { { "no", "2" }, { "name", "Right" }, { "material", "3" }, { "cleaned", "0" }, { "sequence", "B" } });
            var changed = changes.Wait(c => c.Count() == 2).ToList();
            Assert.Equal("White", changed[0].NamedMaterial);
            Assert.Equal(string.Empty, changed[1].NamedMaterial);

            ICavityItem right = _change.Cavity.Cavities[1];
            // No, Material and Cleaned are expected as integers, Name and Sequence as text.
            Assert.Equal(new object[] { 2, "Right", 3, 0, "B" }, new object[] { right.No, right.Name, right.Material, right.Cleaned, right.Sequence });
        }

        [Fact]
        public void McEngineStateAndItsEvent()
        {
            IMcEnginestate engine = _change.McEnginestate;
            _f.Robot.WebService.McEngineState = "prepare";
            // No handler is attached yet, so the property is polled until it reaches Prepare.
            Assert.True(ControllerFixture.Until(() => engine.McEnginestate == McEnginestateState.Prepare));
            Events<McEnginestateState> states = new Events<McEnginestateState>();
            engine.McEnginestateChanged += state => states.Add(state);
            engine.McEnginestateChanged += state => { };
            _f.Robot.WebService.McEngineState = "sync";
            states.Wait(s => s == McEnginestateState.Sync);
            _f.Robot.WebService.McEngineState = "unknown";
            // A state text the code does not recognise maps to Uninitialized.
            Assert.Equal(McEnginestateState.Uninitialized, states.Wait(s => true));
        }
    }
}
