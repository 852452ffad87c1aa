/*
 * Covers the single conveyor the sample controller defines: its name and the IO signals behind its
 * properties, plus the tracking values it draws from the process system singleton through devices
 * registered by name.
 */
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.PIB;
using ici.ips;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JOBS.md 28-29: conveyors, their sensor signals and their tracking.
    /// </summary>
    public class ConveyorTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _f;

        public ConveyorTests(ControllerFixture f)
        {
            _f = f;
        }

        [Fact]
        public void ConveyorsAndTheirSensorSignals()
        {
            Conveyor conveyor = Assert.Single(_f.Paint.Conveyors);
            Assert.Same(conveyor, _f.Paint.ActiveConveyor);
            Assert.Equal("CNV1", conveyor.Name);
            Assert.Equal(
                new[] { "c1Connected", "c1Position", "c1Speed", "c1NullSpeed", "c1WaitWObj", "c1DropWObj", "c1ObjectsInQ" },
                new[] { conveyor.Connected, conveyor.Position, conveyor.Velocity, conveyor.NullSpeed, conveyor.WaitWObj, conveyor.DropWObj, conveyor.ObjectsInQ }.Select(s => s.Name));
        }

        [Fact]
        public void TrackingComesFromTheProcessSystem()
        {
            Device owner = new Device("TRACKER1");
            // The position device's child points at the TRACKER1 device, and the assertions expect
            // this to tie conveyor CNV1 to the tracker of that name.
            Device position = new Device("CNV1_POS") { Children = new[] { new DeviceConnection(new DeviceValue(owner, "Pos", 0)) } };
            Device ips = new Device("TRACKER1_IPS");
            ips.Parameters.Add(new SignalBase("SyncOffset", 0.25));
            Device input = new Device("TRACKER1_IN");
            input.Parameters.Add(new SignalBase("Curve.Factor", 2.0));
            ConveyorTracker tracker = new ConveyorTracker("TRACKER1", ips, input);
            PIB.Instance.IPS.Devices.Add(position);
            PIB.Instance.ConveyorTrackers.Add(tracker);

            Conveyor conveyor = _f.Paint.Conveyors[0];
            Assert.Same(tracker, conveyor.Tracker);
            Assert.Equal(0.25, conveyor.SyncOffset);
            // CountsPerMeter is expected as 500 with Curve.Factor 2.0. With position 1.75 and sync
            // offset 0.25, the expected 1000 equals (1.75 + 0.25) × 500.
            Assert.Equal(500.0, conveyor.CountsPerMeter);
            _f.Robot.IOSystem.GetSignal("c1Position").Value = 1.75;
            Assert.Equal(1000.0, conveyor.Counts);
        }
    }
}
