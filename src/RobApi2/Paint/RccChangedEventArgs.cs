using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
	/// <summary>
	/// Contains info about changes to the Remote Control Cleaning device
	/// </summary>
	public class RccChangedEventArgs : EventArgs
	{
		#region Private Declarations
		private Boolean _calibrated;
		private Boolean _inPosition;
		private UInt32 _colorValve;
		private Boolean _motorEnabled;
		private Double _actualPosition;
		private RccDeviceDockState _dockState;
		#endregion
		#region Construction
		/// <summary>
		/// Argument order must match the property order; several are bool, so a swap compiles
		/// without error.
		/// </summary>
		public RccChangedEventArgs(bool calibrated, bool inPosition, uint colorValve, bool motorEnabled, double actualPosition, RccDeviceDockState dockState)                
		{
			_calibrated = calibrated;
			_inPosition = inPosition;
			_colorValve = colorValve;
			_motorEnabled = motorEnabled;
			_actualPosition = actualPosition;
			_dockState = dockState;
		}

		#endregion

		#region Public Properties
		/// <summary>
		/// Gets a value indicating whether the device is calibrated. 
		/// false - if the calibration is either in progress or not calibrated
		/// true  - if the device is calibrated
		/// </summary>
		public bool Calibrated { get { return _calibrated; } }
		/// <summary>
		/// Gets a value indicating whether the device is in final position. 
		/// false - if final position is not reached
		/// true  - if the device is at final position
		/// </summary>
		public bool InPosition { get { return _inPosition; } }
		/// <summary>
		/// Gets a bit mask indicating which color valve is open.
		/// </summary>
		public uint ColorValve { get { return _colorValve; } }
		/// <summary>
		/// Gets a value indicating whether the motor is enabled. 
		/// false - if the motor is turned off
		/// true  - if the motor is turned on
		/// </summary>
		public bool MotorStatus { get { return _motorEnabled; } }
		/// <summary>
		/// Gets a value indicating the actuator position.
		/// </summary>
		public double ActualPosition { get { return _actualPosition; } }
		/// <summary>
		/// Gets a value indicating the device dock state.
		/// </summary>
		public RccDeviceDockState DockState { get { return _dockState; } }
		#endregion
	}
}
