/*
 * Covers the job queue, the cleaning device, mastership resources and firmware upgrade progress of
 * the paint controller. Queue commands are checked through the names and arguments the robot
 * controller's web service records, and queue contents through entries set on that web service.
 * Cleaning device state and actions go through its rcc values and recorded actions. Mastership is
 * checked through the changes a MotorsOn command brings, and upgrade progress through status files
 * written into the controller folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.JobQueue;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Mastership;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JOBS.md 22-27: the job queue, the cleaning device, mastership and firmware upgrade progress.
    /// </summary>
    public class QueueAndDeviceTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;

        public QueueAndDeviceTests(ControllerFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Builds one queue entry as the web service holds it, every field as text; program option
        /// 1 is always 3, and all the other options are always 0.
        /// </summary>
        private static Dictionary<string, string> Entry(int id, int program, int material, int quantity, int protectedJob)
        {
            return new Dictionary<string, string>
            {
                { "id", id.ToString() }, { "protected", protectedJob.ToString() }, { "quantity", quantity.ToString() },
                { "program_index", program.ToString() }, { "material_index", material.ToString() },
                { "program_option_1", "3" }, { "program_option_2", "0" }, { "program_option_3", "0" },
                { "material_option_1", "0" }, { "material_option_2", "0" }, { "material_option_3", "0" }
            };
        }

        [Fact]
        public void JobQueueCommandsReachTheController()
        {
            IJobQueue queue = _f.Paint.JobQueue;
            int before = _f.Robot.WebService.Commands.Count;
            // Layout: program, material and option in the first three places, zeros up to the
            // ninth place, quantity ninth, and a tenth value. Append(3) defaults quantity to 1 and
            // the rest to 0. The tenth value is 0 for Append and takes the last argument of Insert
            // and JobModify.
            Assert.True(queue.Append(3));
            Assert.True(queue.Append(3, 2));
            Assert.True(queue.Append(3, 2, 1, 5));
            Assert.True(queue.Insert(1, 2, 3, 4, 5));
            Assert.True(queue.Erase());
            Assert.True(queue.Clear());
            Assert.True(queue.Shift());
            Assert.True(queue.JobDelete(7));
            Assert.True(queue.JobModify(1, 2, 3, 4, 9));
            var sent = _f.CommandsSince(before);
            Assert.Equal(new[] { "421", "421", "421", "422", "416", "428", "423", "426", "427" }, sent.Select(c => c.Name));
            Assert.Equal("3,0,0,0,0,0,0,0,1,0", string.Join(",", sent[0].Arguments));
            Assert.Equal("3,2,1,0,0,0,0,0,5,0", string.Join(",", sent[2].Arguments));
            Assert.Equal("1,2,3,0,0,0,0,0,4,5", string.Join(",", sent[3].Arguments));
            // Erase sends no arguments, and JobDelete sends only the id.
            Assert.Empty(sent[4].Arguments);
            Assert.Equal("7", sent[7].Arguments[0]);
            Assert.Equal("1,2,3,0,0,0,0,0,4,9", string.Join(",", sent[8].Arguments));

            // -3 makes command 421 fail; the reset afterwards keeps later appends on the shared
            // fixture succeeding.
            _f.Robot.WebService.SetCommandResult(421, -3, string.Empty);
            Assert.False(queue.Append(3));
            _f.Robot.WebService.SetCommandResult(421, 0, string.Empty);
        }

        [Fact]
        public void QueueContentsCarryProgramsAndMaterials()
        {
            IJobQueue queue = _f.Paint.JobQueue;
            Events<List<Job>> changes = new Events<List<Job>>();
            queue.QueueChanged += jobs => changes.Add(jobs.ToList());
            // Entry 11 is protected with quantity 2. Entry 12 uses material 9, which is not in the
            // catalogue, so its material is named by the number. Its program 5 resolves to M5,
            // with a path under HOME/Programs.
            _f.Robot.WebService.SetQueue(Entry(11, 1, 4, 2, 1), Entry(12, 5, 9, 1, 0));
            List<Job> changed = changes.Wait(jobs => jobs.Count == 2);
            Assert.Equal(new[] { 11, 12 }, changed.Select(j => j.ID));
            Assert.Equal(new[] { "Bumper", "M5" }, changed.Select(j => j.Program.Name));
            Assert.Equal(new[] { "White", "9" }, changed.Select(j => j.Material.Name));
            Assert.Equal(new[] { true, false }, changed.Select(j => j.Protected));
            Assert.Equal(new[] { 2, 1 }, changed.Select(j => j.Quantity));
            Assert.Equal(3, changed[0].JobOption);
            Assert.Equal(_f.Folder + "/HOME/Programs/M5.mod", changed[1].Program.Path);
            Assert.Equal(2, queue.Queue.Count());

            int before = _f.Robot.WebService.Commands.Count;
            Job job = changed[1];
            // The job passed back sends its own fields, so 5,9,3,…,6,12 carries the new quantity 6
            // and the id 12 last.
            job.Quantity = 6;
            Assert.True(queue.JobModify(job));
            Assert.Equal("5,9,3,0,0,0,0,0,6,12", string.Join(",", _f.CommandsSince(before)[0].Arguments));
        }

        [Fact]
        public void CleaningDeviceStateIsReadAndFollowed()
        {
            // Values are set as text and expected typed: ColorValve unsigned, ActualPosition
            // double, docked as Docked, and the never-set InPosition false.
            _f.Robot.WebService.SetRcc("Calibrated", "1");
            _f.Robot.WebService.SetRcc("ColorValve", "5");
            _f.Robot.WebService.SetRcc("ActualPosition", "12.5");
            _f.Robot.WebService.SetRcc("DockState", "docked");
            var rcc = _f.Paint.Rcc;
            Assert.True(rcc.Calibrated);
            Assert.Equal(5u, rcc.ColorValve);
            Assert.Equal(12.5, rcc.ActualPosition);
            Assert.Equal(RccDeviceDockState.Docked, rcc.DockState);
            Assert.False(rcc.InPosition);

            Events<RccChangedEventArgs> changes = new Events<RccChangedEventArgs>();
            rcc.Changed += args => changes.Add(args);
            _f.Robot.WebService.SetRcc("MotorEnabled", "1");
            // parked is not a recognised dock state and is expected as Unknown. The args for that
            // change also carry the motor flag set just before.
            _f.Robot.WebService.SetRcc("DockState", "parked");
            RccChangedEventArgs last = changes.Wait(a => a.DockState == RccDeviceDockState.Unknown);
            Assert.True(last.MotorStatus);
            Assert.True(ControllerFixture.Until(() => rcc.MotorEnabled && rcc.DockState == RccDeviceDockState.Unknown));
        }

        [Fact]
        public void CleaningDeviceCommandsReachTheController()
        {
            var rcc = _f.Paint.Rcc;
            int before = _f.Robot.WebService.RccActions.Count;
            Assert.True(rcc.Dock());
            Assert.True(rcc.Undock());
            Assert.True(rcc.Position(7));
            Assert.True(rcc.CleanAll());
            Assert.True(rcc.CleanCurrent());
            Assert.True(rcc.CleanCancel());
            Assert.True(rcc.Calibrate());
            Assert.True(rcc.CleanRange(2, 5));
            var actions = _f.Robot.WebService.RccActions.Skip(before).ToList();
            // Each recorded action is its name plus its arguments joined after a colon:
            // Position(7) becomes move_hammer:7 and CleanRange(2, 5) becomes clean_range:2,5.
            Assert.Equal(new[] { "dock", "undock", "move_hammer:7", "clean_all", "clean_current", "clean_cancel", "calibrate", "clean_range:2,5" },
                actions.Select(a => a.Name + (a.Arguments.Count > 0 ? ":" + string.Join(",", a.Arguments) : string.Empty)));

            // Once the web service refuses calibrate, Calibrate returns false.
            _f.Robot.WebService.RefuseRccAction("calibrate");
            Assert.False(rcc.Calibrate());
        }

        [Fact]
        public void MastershipResourcesAndTheirChanges()
        {
            IMastership mastership = _f.Paint.Mastership;
            List<string> names = new List<string>();
            // MastershipResources is an enumerator, so it is walked with MoveNext rather than
            // foreach.
            for (IEnumerator<MastershipResource> e = mastership.MastershipResources; e.MoveNext();)
            {
                names.Add(e.Current.Name);
            }
            Assert.Equal(new[] { "cfg", "motion", "rapid" }, names);
            MastershipResource rapid = mastership.GetResourceDomain(MastershipResourceDomain.Rapid);
            Assert.Equal("rapid", rapid.Name);
            Assert.Equal("motion", mastership.GetResourceDomain(MastershipResourceDomain.Motion).Name);

            Events<string> values = new Events<string>();
            rapid.Changed += () => values.Add(rapid.Holdmastership + " " + rapid.Uid + " " + rapid.Alias + " " + rapid.Location);
            rapid.Changed += () => { };
            // MotorsOn must first report rapid mastership held by uid 0, alias operator, at
            // 127.0.0.1. It must then report it released, with uid -1 and an empty alias and
            // location.
            Assert.True(_f.Paint.MotorsOn());
            values.Wait(v => v == "True 0 operator 127.0.0.1");
            Assert.Equal("False -1  ", values.Wait(v => true));
        }

        [Fact]
        public void UpgradeProgressComesFromTheStatusFiles()
        {
            string folder = _f.Folder + "/INTERNAL/firmware/ips/";
            Directory.CreateDirectory(folder);
            // Each status file holds app info, a state and a time. node4 has too few lines to
            // count. The #appinfo prefix is what yields app info 2.1; node3 lacks it, so its
            // report has null app info.
            File.WriteAllText(folder + "node1.status", "#appinfo IPS 2.1\nSuccess\n12:01\n");
            File.WriteAllText(folder + "node2.status", "#appinfo IPS 2.1\nBroken\n12:02\n");
            File.WriteAllText(folder + "node3.status", "IPS 2.1\nDownloading\n12:03\n");
            File.WriteAllText(folder + "node4.status", "short\n");

            Events<UpgradeInfo> infos = new Events<UpgradeInfo>();
            EventHandler<UpgradeEventArgs> handler = (sender, e) => infos.Add(e.UpgradeInfo);
            EventHandler<UpgradeEventArgs> other = (sender, e) => { };
            _f.Paint.Upgrade.Changed += other;
            _f.Paint.Upgrade.Changed += handler;
            // The files exist before the handlers are attached, and the first report is expected
            // to show node3's Downloading state and its time.
            UpgradeInfo first = infos.Wait(i => true);
            _f.Paint.Upgrade.Changed -= other;
            Assert.Equal(UpgradeState.Downloading, first.State);
            Assert.Null(first.AppInfo);
            Assert.Equal("12:03", first.DateTimeInfo);

            File.Delete(folder + "node3.status");
            // Null reports may arrive, so this wait skips them. With node3 gone, node2's Broken
            // state is expected to give Failed.
            UpgradeInfo next = infos.Wait(i => i != null);
            Assert.Equal(UpgradeState.Failed, next.State);
            Assert.Equal("2.1", next.AppInfo);
            foreach (string file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
            // With no status files left, the state settles at Idle.
            Assert.Equal(UpgradeState.Idle, infos.Wait(i => i != null && i.State != UpgradeState.Failed).State);
            _f.Paint.Upgrade.Changed -= handler;

            File.WriteAllText(folder + "node5.status", "IPS 2.2\nDownloading\n12:05\n");
            // After every handler was removed, subscribing again must resume reporting and pick up
            // the new node5 file.
            _f.Paint.Upgrade.Changed += handler;
            Assert.Equal("12:05", infos.Wait(i => true).DateTimeInfo);
            _f.Paint.Upgrade.Changed -= handler;
        }
    }
}
