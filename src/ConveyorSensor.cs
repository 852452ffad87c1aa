/*
 * Holds the I/O signal names of one conveyor sensor, read once from a configuration type when the
 * sensor is built. The constructor scans the type's attributes for the one named like the sensor
 * and copies six signal names from it. The properties then only return those stored strings, so a
 * later change in the configuration is not seen.
 */
using System;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration;
using DRAVEVIO.Robotics.Paint.Logging;
using IRC5_Base = DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    internal class ConveyorSensor
	{

		#region Fields

		string m_Name = string.Empty;
        DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration.Type m_Type;

		/// <summary>
		/// Each signal name stays an empty string when no attribute matches the sensor name.
		/// </summary>
		string connected_signal = string.Empty;
		string position_signal = string.Empty;
		string velocity_signal = string.Empty;
		string null_speed_signal = string.Empty;
		string wait_wobj_signal = string.Empty;
		string drop_wobj_signal = string.Empty;

		#endregion

        #region Properties
        public DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration.Type Type
        {
            get { return m_Type; }
        }
        public string Name
        {
            get { return m_Name; }
        }
        public string Connected_signal
        {
            get { return connected_signal; }
        }
        public string Position_signal
        {
            get { return position_signal; }
        }
        public string Velocity_signal
        {
            get { return velocity_signal; }
        }
        public string Null_speed_signal
        {
            get { return null_speed_signal; }
        }
        public string Wait_wobj_signal
        {
            get { return wait_wobj_signal; }
        }
        public string Drop_wobj_signal
        {
            get { return drop_wobj_signal; }
        }

		#endregion

		#region Constructors
		internal ConveyorSensor(string name, DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration.Type type)
		{
			try
			{
				m_Name = name;
				m_Type = type;

				foreach (DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration.Attribute attribute in m_Type.Attributes)
				{
					// The match ignores case, so a sensor named "belt1" also takes an attribute
					// named "BELT1". The loop does not stop at a match, so with several matches
					// the last one's values win.
					if (attribute.Name.Equals(this.Name, StringComparison.OrdinalIgnoreCase))
					{
						connected_signal = attribute.GetValue("connected_signal");
						position_signal = attribute.GetValue("position_signal");
						velocity_signal = attribute.GetValue("velocity_signal");
						null_speed_signal = attribute.GetValue("null_speed_signal");
						wait_wobj_signal = attribute.GetValue("wait_wobj_signal");
						drop_wobj_signal = attribute.GetValue("drop_wobj_signal");
					}
				}
			}
			catch(Exception ex)
			{
				// A failure is only logged, so the object is still built and keeps whatever signal
				// names were copied before the error.
				Log.Exception(ex);
			}
		}
		#endregion
	}
}
