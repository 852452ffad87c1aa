using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Convert;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.RobApi2.Parser.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
	/// <summary>
	/// Provides access the IRC5 remote control cleaning device hardware.
	/// </summary>
	internal class Rcc : ResourceBase<RccChangedEventArgs>
	{
		#region Properties
		/// <summary>
		/// Gets a value indicating whether the device is calibrated. 
		/// false - if the calibration is either in progress or not calibrated
		/// true  - if the device is calibrated
		/// </summary>
		public bool Calibrated { get; private set; }
		/// <summary>
		/// Gets a value indicating
		/// false  the device is not in final position.
		///  true  the device is in final position.
		/// </summary>
		public bool InPosition { get; private set; }
		/// <summary>
		/// Gets a bit mask indicating which color valve is open.
		/// </summary>
		public uint ColorValve { get; private set; }
		/// <summary>
		/// Gets a value indicating
		/// false  the motor is turned off
		/// true   the motor is turned on
		/// </summary>
		public bool MotorEnabled { get; private set; }
		/// <summary>
		/// Gets a value indicating the actuator position.
		/// </summary>
		public double ActualPosition { get; private set; }
		/// <summary>
		/// Gets a value indicating the docking state of the device.
		/// </summary>
		public RccDeviceDockState DockState { get; private set; }
		#endregion
		#region Private Fields
		private RwsTransport _transport;
		/// <summary>
		/// Object used to lock reading and writing
		/// </summary>
		private object _lock = new Object();
		private object _lockObject = new Object();
		/// <summary>
		/// Relative resource path used both for polling and for finding the subscription forms.
		/// </summary>
		private string _url = "rw/paint/rcc";
		#endregion
		#region Construction
		internal Rcc(RwsTransport transport) : base(transport)
		{
			_transport = transport;
		}

		
		#endregion
		#region Internal Properties
		internal RwsTransport Transport { get { return _transport; } }
		#endregion
		#region Private Methods
		/// <summary>
		/// Updates the device from the values in the resource state.
		/// </summary>
		internal void UpdateRccDevice()
		{
			AppState state = null;
			try
			{
				state = Transport.GetAppState(_url);
			}
			catch (Exception exp)
			{
				Log.Exception(exp);
				throw;
			}
			if (state != null)
			{
				var resourceState = state.State as ResourceState;
				lock (_lock)
				{
					ParseResourceStateProperties(resourceState);
				}	
			}
		}

		/// <summary>
		/// Each property is parsed on its own; a bad or missing value keeps the previous one and
		/// the rest still update.
		/// </summary>
		private void ParseResourceStateProperties(ResourceState resourceState)
		{
			if (resourceState != null)
			{
				resourceState.GetResource(_url);
				// Only the first resource of type "rcc_device" is used; further devices are
				// ignored.
				var devices = resourceState.Resources.Where(x => x.TypeName.Equals("rcc_device", StringComparison.InvariantCultureIgnoreCase));
				var device = devices.FirstOrDefault();
				if (device != null)
				{
					var deviceProperty = device.GetResourceProperty("Calibrated");
					if (deviceProperty != null)
					{
						try
						{
							// Boolean flags are true only for the exact text "1"; any other value,
							// such as "true", reads as false.
							this.Calibrated = deviceProperty.Value.Equals("1");
						}
						catch (Exception exc)
						{
							Logger.LogException(exc);
						}
					}

					deviceProperty = device.GetResourceProperty("InPosition");
					if (deviceProperty != null)
					{
						try
						{
							this.InPosition = deviceProperty.Value.Equals("1");
						}
						catch (Exception exc)
						{
							Logger.LogException(exc);
						}
					}

					deviceProperty = device.GetResourceProperty("ColorValve");
					if (deviceProperty != null)
					{
						try
						{
							// Throws on negative or non-numeric text, which is logged and leaves
							// the mask unchanged.
							this.ColorValve = uint.Parse(deviceProperty.Value);
						}
						catch (Exception exc)
						{
							Logger.LogException(exc);
						}
					}

					deviceProperty = device.GetResourceProperty("MotorEnabled");
					if (deviceProperty != null)
					{
						try
						{
							this.MotorEnabled = deviceProperty.Value.Equals("1");
						}
						catch (Exception exc)
						{
							Logger.LogException(exc);
						}
					}

					deviceProperty = device.GetResourceProperty("ActualPosition");
					if (deviceProperty != null)
					{
						try
						{
							this.ActualPosition = DRAVEVIO.Robotics.Paint.Convert.Convert.ToDouble(deviceProperty.Value);
						}
						catch (Exception exc)
						{
							Logger.LogException(exc);
						}
					}

					deviceProperty = device.GetResourceProperty("DockState");
					if (deviceProperty != null)
					{
						try
						{
							switch (deviceProperty.Value)
							{
								case "undocked":
									this.DockState = RccDeviceDockState.Undocked;
									break;
								case "docked":
									this.DockState = RccDeviceDockState.Docked;
									break;
								default:
									// Any text other than "undocked" or "docked", case included,
									// maps to Unknown.
									this.DockState = RccDeviceDockState.Unknown;
									break;
							}
						}
						catch (Exception exc)
						{
							Logger.LogException(exc);
						}
					}
				}
			}
		}

		private IEnumerable<Resource> GetResourcesList(ResourceState resourceState)
		{
			return resourceState.Resources.Where(r => r.TypeName.Equals("rcc_device", StringComparison.OrdinalIgnoreCase));
			
		}
		#endregion
		#region Overrides of ResourceBase<RccChangedEventArgs>
		protected override void SubscriptionCallBack(AppState data)
		{

			var resourceState = data.State as ResourceState;
			var resources = this.GetResourcesList(resourceState);
			// Notifications without an rcc_device resource are ignored and fire no event.
			if (resources.Count() > 0)
			{
				Logger.LogDebugMessage("SubscriptionCallBack", string.Format(" {0} -> {1}", this.GetType().Name, resources.Count()));
				// Parsing and firing run on a pool thread, so handlers are called off the
				// transport's callback thread. An event that a later one has overtaken is dropped,
				// and the initial value counts only once the values are stored.
				long eventNumber = NextEventNumber();
				System.Threading.ThreadPool.QueueUserWorkItem(delegate(Object obj)
				{
					try
					{
						lock (_lock)
						{
							if (!IsNewestEvent(eventNumber))
							{
								return;
							}
							ParseResourceStateProperties(resourceState);
							SetInitialValueFlag();
						}
						FireChangedEvent();
					}
					catch (Exception exception)
					{
						Log.Exception(exception);
					}
				});
			}
		}
		protected override RccChangedEventArgs GetEventArgs()
		{
			return new RccChangedEventArgs(Calibrated, InPosition, ColorValve, MotorEnabled, ActualPosition, DockState);
		}
		protected override string GetUrl()
		{
			return _url;
		}
		#endregion
		#region Rcc Control

		/// <summary>
		/// Move the color cleaning device to docking position
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool Dock()
		{
			var dockForm = GetFormByName("dock");
			if (dockForm == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			return PutCommand(dockForm, parameters);

		}

		private bool _singleCommandExecuting = false;
		/// <summary>
		/// Only one guarded command may run at a time; a second one is rejected with false at once,
		/// not queued. Only Dock goes through this guard.
		/// </summary>
		private bool PutCommand(Form docForm, Dictionary<string, string> parameters)
		{
			lock (_lockObject)
			{
				if (_singleCommandExecuting)
				{
					Logger.LogDebugMessage("PutCommand", "Command rejected, single command execution only.");
					return false;
				}
				_singleCommandExecuting = true;
			}
			try
			{
				using (var res = Transport.Put(docForm.Action, parameters))
				{
					return LogPaintRccResult(res);
				}
			}
			finally
			{
				lock (_lockObject)
				{
					_singleCommandExecuting = false;
				}
			}
		}

		/// <summary>
		/// Undock the color cleaning device to undocked position
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool Undock()
		{
			var undockForm = GetFormByName("undock");
			if (undockForm == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			using (var res = Transport.Put(undockForm.Action, parameters))
			{
				return LogPaintRccResult(res);
			}
		}

		/// <summary>
		/// Positions the color cleaning device to specified position
		/// </summary>
		/// <param name="position">Rcc position</param>
		/// <returns>True if successful, false upon failing</returns>
		public bool Position(uint position)
		{
			var positionForm = GetFormByName("move_hammer");
			if (positionForm == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			// The controller form takes its argument under the name "arg01".
			parameters.Add("arg01", position.ToString());
			using (var res = Transport.Put(positionForm.Action, parameters))
			{
				return LogPaintRccResult(res);
			}
		}

		/// <summary>
		/// This function tell the color cleaning device to run all programs.
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool CleanAll()
		{
			var cleanAllForm = GetFormByName("clean_all");
			if (cleanAllForm == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			using (var res = Transport.Put(cleanAllForm.Action, parameters))
			{
				return LogPaintRccResult(res);
			}
		}

		/// <summary>
		/// Any non-success status returns false; the controller's error body is logged when it can
		/// be parsed.
		/// </summary>
		private bool LogPaintRccResult(TransportResult res)
		{
			if (res.IsSuccessStatusCode)
			{
				return true;
			}
			else
			{
				var state = res.ResultToAppState();
				if (state != null)
				{
					Logger.LogMessage(Severity.Error, this.GetType().ToString(), state.ToString());
				}
				return false;
			}
		}

		/// <summary>
		/// This function tell the color cleaning device to run selected programs.
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool CleanCurrent()
		{
			var cleanCurrentForm = GetFormByName("clean_current");
			if (cleanCurrentForm == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			using (var res = Transport.Put(cleanCurrentForm.Action, parameters))
			{
				return LogPaintRccResult(res);
			}
		}

		/// <summary>
		/// This function tall the color cleaning device to cancel what so ever it is doing.
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool CleanCancel()
		{
			var cancelCleanForm = GetFormByName("clean_cancel");
			if (cancelCleanForm == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			using (var res = Transport.Put(cancelCleanForm.Action, parameters))
			{
				return LogPaintRccResult(res);
			}
		}

		/// <summary>
		/// Position the color cleaning device to light touch position
		/// </summary>
		/// <returns>True if successful, false upon failing</returns>
		public bool Calibrate()
		{
			var calibrateForm = GetFormByName("calibrate");
			if (calibrateForm == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			using (var res = Transport.Put(calibrateForm.Action, parameters))
			{
				return LogPaintRccResult(res);
			}
		}

		internal bool CleanRange(uint from, uint to)
		{
			var cleanRange = GetFormByName("clean_range");
			if (cleanRange == null)
			{
				return false;
			}
			var parameters = new Dictionary<string, string>();
			parameters.Add("arg01", from.ToString());
			// From goes in "arg01" and to in "arg02"; swapping them changes the range sent.
			parameters.Add("arg02", to.ToString());
			using (var res = Transport.Put(cleanRange.Action, parameters))
			{
				return LogPaintRccResult(res);
			}
		}
		#endregion
	}
}
