using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using System;
using System.Linq;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Rcc
{
	/// <summary>
	/// This class provides the control functions to interface the Rcc hardware device connected
	/// to the robot controller via RWS 2.0(and ProfiNet).
	///
	/// It can be used to receive the device status and to send device commands.
	///
	/// A call of the "Changed" functions refreshes status and device update events are send.
	/// </summary>
	public class RccRw6 : IRcc
	{
		#region Private Declarations

		private Controller _controller;
		/// <summary>
		/// Class event handler
		/// </summary>
		private event Handler<RccChangedEventArgs> _changed;
		/// <summary>
		/// To hold calls until event is set up.
		/// </summary>
		private Object _subscriptionLock = new Object();
		private bool _isSubscribed;
	
		#endregion

		#region Construction and Destruction

		/// <summary>
		/// Creates a new instance of the Rcc class. 
		/// </summary>
		/// <param name="controller">Paint controller</param>
		public RccRw6(Controller controller)
		{
			_controller = controller;
		}

		#endregion

		/// <summary>
		/// Access to the RobApi2 Rcc interface
		/// </summary>
		private RobApi2.Paint.Rcc RobApi2Rcc
		{
			// Read on every access, so values reflect the connection's current Rcc object.
			get
			{
				RobApi2.Paint.Rcc rcc = this._controller.RobApi2Connection.Paint.Rcc;
				// Only the change event refreshes the device's values, so without it they are read
				// now.
				if (!_isSubscribed)
				{
					rcc.UpdateRccDevice();
				}
				return rcc;
			}
		}

		private void FireChanged()
		{
			if (_changed != null)
			{
				this._changed(new RobApi2.Paint.RccChangedEventArgs(
					RobApi2Rcc.Calibrated,
					RobApi2Rcc.InPosition,
					RobApi2Rcc.ColorValve,
					RobApi2Rcc.MotorEnabled,
					RobApi2Rcc.ActualPosition,
					RobApi2Rcc.DockState));
			}
		}

		/// <summary>
		/// Class Changed event.
		/// </summary>
		public event Handler<RccChangedEventArgs> Changed
		{
			add
			{
				_changed += value;
				// The handler is added before the lock, so a status change arriving while the
				// subscription is set up can already reach it.
				bool invokeChanged = false;
				lock (_subscriptionLock)
				{
					// Only the first subscriber starts the controller subscription; later ones get
					// the current state at once instead, since no new subscription event would
					// reach them.
					if (!_isSubscribed)
					{
						_isSubscribed = true;
						// Subscribing calls the controller over REST, so it runs on a pool thread
						// to keep the add accessor from blocking the caller.
						System.Threading.ThreadPool.QueueUserWorkItem(
							delegate(Object d)
							{
								try
								{
									_controller.RobApi2Connection.Paint.Rcc.AddHandlerToChangedEvent(RccStateChanged);
								}
								catch (Exception exception)
								{
									// Clearing the flag lets the next subscriber try to set up the
									// controller subscription again.
									_isSubscribed = false;
									Logging.Log.Exception(exception);
								}
							});
					}
					else
					{
						invokeChanged = true;
					}
				}
				// The current state is delivered outside the lock so a handler that takes time or
				// subscribes again cannot hold up other subscribers.
				if (invokeChanged)
				{
					// Only the new handler gets this snapshot; existing subscribers are not
					// notified again.
					value(new RobApi2.Paint.RccChangedEventArgs(
					RobApi2Rcc.Calibrated,
					RobApi2Rcc.InPosition,
					RobApi2Rcc.ColorValve,
					RobApi2Rcc.MotorEnabled,
					RobApi2Rcc.ActualPosition,
					RobApi2Rcc.DockState));
				}
			}

			remove
			{
				// Removing the last handler leaves the controller subscription in place;
				// _isSubscribed stays true.
				_changed -= value;
			}
		}

		/// <summary>
		/// Eventhandler for the Rcc Changed event
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="args">Event arguments</param>
		private void RccStateChanged(object sender, RobApi2.Paint.RccChangedEventArgs args)
		{
			// Forwards controller changes to local subscribers; with none left the change is
			// dropped.
			if (_changed != null)
			{
				this._changed(args);
			}
		}

		#region IRcc Implementation

		/// <summary>
		/// Gets a value indicating whether the device is calibrated. 
		/// false - if the calibration is either in progress or not calibrated
		/// true  - if the device is calibrated
		/// </summary>
		public bool Calibrated
		{
			get
			{
				return RobApi2Rcc.Calibrated;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the device is in final position. 
		/// false - if final position is not reached
		/// true  - if the device is at final position
		/// </summary>
		public bool InPosition
		{
			get
			{
				return RobApi2Rcc.InPosition;
			}
		}

		/// <summary>
		/// Gets a bit mask indicating which color valve is open.
		/// </summary>
		public uint ColorValve
		{
			get
			{
				return RobApi2Rcc.ColorValve;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the motor is enabled. 
		/// false - if the motor is turned off
		/// true  - if the motor is turned on
		/// </summary>
		public bool MotorEnabled
		{
			get
			{
				return RobApi2Rcc.MotorEnabled;
			}
		}

		/// <summary>
		/// Gets a value indicating the actuator position.
		/// </summary>
		public double ActualPosition
		{
			get
			{
				return RobApi2Rcc.ActualPosition;
			}
		}

		/// <summary>
		/// Gets the dock state
		/// </summary>
		public RccDeviceDockState DockState
		{
			get
			{
				return RobApi2Rcc.DockState;
			}
		}


		/// <summary>
		/// Move the color cleaning device to dock station.
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool Dock()
		{
			// Every command returns false on any exception, so callers cannot tell a transport
			// failure from a refused command except through the log.
			try
			{
				return RobApi2Rcc.Dock();
			}
			catch (Exception exception) 
			{ 
				Logging.Log.Exception(exception);
			}
			return false;
		}

		/// <summary>
		/// Undock the color cleaning device to undocked position
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool Undock()
		{
			try
			{
				return RobApi2Rcc.Undock();
			}
			catch (Exception exception) 
			{ 
				Logging.Log.Exception(exception);
			}
			return false;
		}

		/// <summary>
		/// Positions the color cleaning device to specified position
		/// </summary>
		/// <param name="position">Rcc position</param>
		/// <returns>True if successful, false upon failing</returns>
		public bool Position(uint position)
		{
			try
			{
				return RobApi2Rcc.Position(position);
			}
			catch (Exception exception) 
			{ 
				Logging.Log.Exception(exception);
			}
			return false;
		}

		/// <summary>
		/// Position the color cleaning device to light touch position
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool Calibrate()
		{
			try
			{
				return RobApi2Rcc.Calibrate();
			}
			catch (Exception exception)
			{ 
				Logging.Log.Exception(exception);
			}
			return false;
		}

		/// <summary>
		/// This function tell the color cleaning device to run all programs.
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool CleanAll()
		{
			try
			{
				return RobApi2Rcc.CleanAll();
			}
			catch (Exception exception)
			{ 
				Logging.Log.Exception(exception);
			}
			return false;
		}

		/// <summary>
		/// This function tell the color cleaning device to run selected programs.
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool CleanCurrent()
		{
			try
			{
				return RobApi2Rcc.CleanCurrent();
			}
			catch (Exception exception)
			{ 
				Logging.Log.Exception(exception);
			}
			return false;
		}

		/// <summary>
		/// This function tall the color cleaning device to cancel what so ever it is doing.
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool CleanCancel()
		{
			try
			{
				return RobApi2Rcc.CleanCancel();
			}
			catch (Exception exception)
			{ 
				Logging.Log.Exception(exception);
			}
			return false;
		}

	/// <summary>
	/// Passes the range on unchanged; the values are not checked here.
	/// </summary>
	public bool CleanRange(uint from, uint to)
    {
		try
		{
			return	RobApi2Rcc.CleanRange(from, to);
		}
		catch (Exception exception)
		{
			Logging.Log.Exception(exception);
		}
		return false;
	} 
	#endregion
	}
}
