/*
 * Represents one conveyor taken from a PROC/CONVEYOR configuration attribute and resolves its
 * related objects lazily on first access. The sensor settings come from the CONVEYOR_CAN_SENSOR
 * attribute named by use_sensor, and the signal names in those settings are looked up in the
 * controller's IO system. The tracker is found by following the position signal's EIO DeviceMap to
 * an IPS device and matching the owner of its first child signal against the PIB conveyor
 * trackers. Counts combines the position signal with the tracker's SyncOffset and Curve.Factor
 * parameters.
 */
using System;
using ici.ips;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration;
using DRAVEVIO.Robotics.Paint.PIB;
using DRAVEVIO.Robotics.Paint.IPS.Util;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    public class Conveyor : IComparable
    {
        private DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller m_RobotController;
        private DRAVEVIO.Robotics.Paint.PIB.PIB m_PIB;
        private ConveyorSensor m_ConveyorSensor;
        private ConveyorTracker m_Tracker;
        private Configuration.Domain m_Domain;
        private Configuration.Type m_Type;
        private Configuration.Attribute m_Attribute;

        public DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller RobotController
        {
            get { return m_RobotController; }
        }

        private DRAVEVIO.Robotics.Paint.PIB.PIB PIB
        {
            get { return m_PIB; }
        }

        internal ConveyorSensor ConveyorSensor
        {
            get
            {
                // The sensor is cached once found; if no sensor attribute matches, the getter
                // returns null and searches again on the next read.
                if (m_ConveyorSensor == null)
                {
                    Configuration.Type typeConSensor = m_Domain.GetType("CONVEYOR_CAN_SENSOR");
                    string valueUseSensor = m_Attribute.GetValue("use_sensor");
                    foreach (Configuration.Attribute attr in typeConSensor.Attributes)
                    {
                        // Names match case-insensitively, and the loop does not stop at a match,
                        // so with several matches the last one is kept.
                        if (attr.Name.Equals(valueUseSensor, StringComparison.OrdinalIgnoreCase))
                        {
                            m_ConveyorSensor = new ConveyorSensor(valueUseSensor, typeConSensor);
                        }
                    }
                }
                return m_ConveyorSensor;
            }
        }

        public ConveyorTracker Tracker
        {
            get
            {
                try
                {
                    if (m_Tracker == null)
                    {
                        // A null domain, sensor or signal attribute carries through as a null or
                        // empty DeviceMap, and any exception is logged below, so incomplete
                        // configuration ends with a null tracker.
                        Domain domEIO = m_RobotController.Configuration.GetDomain("EIO");
                        Configuration.Type typSignal = null;
                        if (domEIO != null)
                            typSignal = domEIO.GetType("EIO_SIGNAL");
                        Configuration.Attribute attSignal = null;
                        if (ConveyorSensor != null)
                            attSignal = typSignal.GetAttribute(ConveyorSensor.Position_signal);
                        string devicemap = String.Empty;
                        if (attSignal != null)
                            devicemap = attSignal.GetValue(@"DeviceMap");
                        Device dev = PIB.IPS.GetDevice(devicemap);
                        if (dev != null)
                        {
                            DeviceConnection[] dcs = dev.Children;
                            if (dcs != null && dcs.Length > 0)
                            {
                                foreach (ConveyorTracker tracker in PIB.ConveyorTrackers)
                                {
                                    // Only the first child connection is examined: its signal is
                                    // cast to ici.ips.DeviceValue, and its owner's name is
                                    // compared case-insensitively with each tracker name, with the
                                    // last match winning.
                                    if (tracker.Name.Equals(((ici.ips.DeviceValue)dcs[0].Signal).Owner.Name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_Tracker = tracker;
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception ext)
                {
                    // If nothing was matched, m_Tracker stays null and the whole lookup runs again
                    // on the next read.
                    Log.Exception(ext);
                }
                return m_Tracker;
            }
        }

        public string Name
        {
            get { return m_Attribute.Name; }
        }

        public Configuration.Attribute Attribute
        {
            get { return m_Attribute; }
        }

        internal Conveyor(Controller controller, DRAVEVIO.Robotics.Paint.PIB.PIB pib, Configuration.Domain domain, Configuration.Attribute attribute, Configuration.Type type)
        {
            // Only the underlying robot controller is kept from the paint Controller passed in.
            m_RobotController = controller.RobotController;
            m_PIB = pib;
            m_Domain = domain;
            m_Attribute = attribute;
            m_Type = type;
        }

        private IOSystem.IOSignal m_Connected;
        public IOSystem.IOSignal Connected
        {
            get
            {
                // Each signal is fetched by the name stored in the sensor settings and cached once
                // non-null; a null result is looked up again on the next read.
                if (m_Connected == null)
                {
                    m_Connected = m_RobotController.IOSystem.GetSignal(this.ConveyorSensor.Connected_signal);
                }
                return m_Connected;
            }
        }

        private IOSystem.IOSignal m_Position;
        public IOSystem.IOSignal Position
        {
            get
            {
                if (m_Position == null)
                {
                    m_Position = m_RobotController.IOSystem.GetSignal(this.ConveyorSensor.Position_signal);
                }
                return m_Position;
            }
        }

        private IOSystem.IOSignal m_Velocity;
        public IOSystem.IOSignal Velocity
        {
            get
            {
                if (m_Velocity == null)
                {
                    m_Velocity = m_RobotController.IOSystem.GetSignal(this.ConveyorSensor.Velocity_signal);
                }
                return m_Velocity;
            }
        }

        private IOSystem.IOSignal m_NullSpeed;
        public IOSystem.IOSignal NullSpeed
        {
            get
            {
                if (m_NullSpeed == null)
                {
                    m_NullSpeed = m_RobotController.IOSystem.GetSignal(this.ConveyorSensor.Null_speed_signal);
                }
                return m_NullSpeed;
            }
        }

        private IOSystem.IOSignal m_WaitWObj;
        public IOSystem.IOSignal WaitWObj
        {
            get
            {
                if (m_WaitWObj == null)
                {
                    m_WaitWObj = m_RobotController.IOSystem.GetSignal(this.ConveyorSensor.Wait_wobj_signal);
                }
                return m_WaitWObj;
            }
        }

        private IOSystem.IOSignal m_ObjectsInQ;
        public IOSystem.IOSignal ObjectsInQ
        {
            get
            {
                if (m_ObjectsInQ == null)
                {
                    IOSystem.IOSignal waitObjSignal = this.WaitWObj;
                    string c_tag = string.Empty;
                    if (waitObjSignal != null &&
                        waitObjSignal.Name.StartsWith("c"))
                    {
                        // The prefix runs from the leading c to the first later letter. Example:
                        // "c2WaitWObj" lowercases to "c2waitwobj", the first letter from index 1
                        // is 'w' at 2, so the prefix is "c2" and the signal read is
                        // "c2ObjectsInQ".
                        int tagEnd = waitObjSignal.Name.ToLower().IndexOfAny(@"abcdefghijklmnopqrstuvwxyz".ToCharArray(), 1);
                        if (tagEnd > 0)
                        {
                            c_tag = waitObjSignal.Name.Substring(0, tagEnd);
                        }
                    }
                    if (c_tag.Length == 0)
                    {
                        // Falls back to c1 when WaitWObj is missing, does not start with a
                        // lowercase c, or has no letter after the prefix.
                        c_tag = "c1";
                    }
                    m_ObjectsInQ = m_RobotController.IOSystem.GetSignal(c_tag + "ObjectsInQ");
                }
                return m_ObjectsInQ;
            }
        }

        private IOSystem.IOSignal m_DropWObj;
        public IOSystem.IOSignal DropWObj
        {
            get
            {
                if (m_DropWObj == null)
                {
                    m_DropWObj = m_RobotController.IOSystem.GetSignal(this.ConveyorSensor.Drop_wobj_signal);
                }
                return m_DropWObj;
            }
        }

        public double SyncOffset
        {
            get
            {
                // Read on every call and not cached; the parameter value is unboxed as double, so
                // it must actually hold a double.
                SignalBase param = (SignalBase)Util.FindParameter(Tracker.IPSDevice.Parameters, @"SyncOffset");
                return (double)param.Value;
            }
        }

        /// <summary>
        /// Returns the device position in COUNTS
        /// </summary>
        public double Counts
        {
            get
            {
                // Example: with Curve.Factor 0.5, CountsPerMeter is 2000, and with Position 1.2
                // and SyncOffset 0.1, Counts is 2000 × 1.3 = 2600.
                return this.CountsPerMeter * (this.Position.Value + this.SyncOffset);
            }
        }

        /// <summary>
        /// Returns the number of counts per meter
        /// </summary>
        public double CountsPerMeter
        {
            get
            {
                SignalBase param = (SignalBase)Util.FindParameter(Tracker.PosInput.Parameters, @"Curve.Factor");
                double val = ((double)param.Value);
                // Curve.Factor is inverted and scaled by 1000; a factor of 0 gives infinity under
                // double division rather than an exception.
                return 1000.0 / val;
            }
        }

        public override string ToString()
        {
            // Used in Controller's "not found in Conveyors" messages.
            return Name;
        }

        #region IComparable Members
        int IComparable.CompareTo(object obj)
        {
            // This conveyor sorts before any non-Conveyor object, null included.
            if (!(obj is Conveyor))
            {
                return -1;
            }

            // Names are compared with string.CompareTo, which is culture-sensitive.
            return Name.CompareTo((obj as Conveyor).Name);
        }
        #endregion
    }
}
