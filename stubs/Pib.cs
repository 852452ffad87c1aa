// Stand-in for the paint process system's client library (PIB, the ici.ips device model and
// IPS.Util). The process system is a device; this keeps its devices in memory, filled by the
// caller. Only the members src/ calls are here.
using System.Collections.Generic;
using System.Linq;
using ici.ips;

namespace ici.ips
{
    /// <summary>
    /// A named value of the process system; a written value is kept.
    /// </summary>
    public class SignalBase
    {
        public SignalBase(string name, double value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public double Value { get; set; }
    }

    /// <summary>
    /// A signal that belongs to a device.
    /// </summary>
    public class DeviceValue : SignalBase
    {
        public DeviceValue(Device owner, string name, double value) : base(name, value)
        {
            Owner = owner;
        }

        public Device Owner { get; private set; }
    }

    public class DeviceConnection
    {
        public DeviceConnection(SignalBase signal)
        {
            Signal = signal;
        }

        public SignalBase Signal { get; private set; }
    }

    public class Device
    {
        public Device(string name)
        {
            Name = name;
            Children = new DeviceConnection[0];
            Parameters = new List<SignalBase>();
        }

        public string Name { get; private set; }

        public DeviceConnection[] Children { get; set; }

        public List<SignalBase> Parameters { get; private set; }
    }
}

namespace DRAVEVIO.Robotics.Paint.IPS.Util
{
    public static class Util
    {
        public static SignalBase FindParameter(IEnumerable<SignalBase> parameters, string name)
        {
            return parameters.FirstOrDefault(p => p.Name == name);
        }
    }
}

namespace DRAVEVIO.Robotics.Paint.PIB
{
    /// <summary>
    /// The process system as one object per process.
    /// </summary>
    public class PIB
    {
        private static readonly PIB _instance = new PIB();

        private PIB()
        {
            IPS = new Ips();
            ConveyorTrackers = new List<ConveyorTracker>();
        }

        public static PIB Instance
        {
            get { return _instance; }
        }

        public BrushDevice ActiveBrushDevice { get; set; }

        public Ips IPS { get; private set; }

        public List<ConveyorTracker> ConveyorTrackers { get; private set; }
    }

    /// <summary>
    /// The process system's devices, looked up by name.
    /// </summary>
    public class Ips
    {
        public Ips()
        {
            Devices = new List<Device>();
        }

        public List<Device> Devices { get; private set; }

        public Device GetDevice(string name)
        {
            return Devices.FirstOrDefault(d => d.Name == name);
        }
    }

    public class BrushChannelInfo
    {
        public BrushChannelInfo(string name, SignalBase brushOffset)
        {
            Name = name;
            BrushOffset = brushOffset;
        }

        public string Name { get; private set; }

        public SignalBase BrushOffset { get; private set; }
    }

    public class BrushDevice
    {
        public BrushDevice(params BrushChannelInfo[] channels)
        {
            BrushChannelsInfo = channels;
        }

        public int BrushTable { get; set; }

        public BrushChannelInfo[] BrushChannelsInfo { get; private set; }
    }

    public class ConveyorTracker
    {
        public ConveyorTracker(string name, Device ipsDevice, Device posInput)
        {
            Name = name;
            IPSDevice = ipsDevice;
            PosInput = posInput;
        }

        public string Name { get; private set; }

        public Device IPSDevice { get; private set; }

        public Device PosInput { get; private set; }
    }
}
