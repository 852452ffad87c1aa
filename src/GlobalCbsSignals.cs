using System;
using IOSystem = DRAVEVIO.Robotics.Paint.Controller.IRC5.IOSystem;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// GlobalCbsSignals
    /// </summary>
	public class GlobalCbsSignals : ICbsSignals
	{
		#region Fields

		private const string _EnableAngle = "H1AngleAxisEn";
		private const string _EnableVert = "H1VertAxisEn";
		private const string _BrakeVert = "H1VertAxisBrake";
		private const string _BrakeAngle = "H1AngleAxisBrake";
		private const string _AngleAxisActPos = "H1AngleAxisActPos";
        private const string _VertAxisActPos = "H1VertAxisActPos";

		private double _angleAct;
        private double _vertAct;
 
		private event Handler<Cbs, bool> _enabledChanged;
        private event Handler<Cbs, double> _angleActChanged;
        private event Handler<Cbs, double> _vertActChanged;

		private event Handler<Cbs, bool> _brakeChanged;
		private event Handler<Cbs, CbsCalibrationState> _calStatusChanged;
	

		private IOSystem.IOSignal _ioEnableAngle;
		private IOSystem.IOSignal _ioEnableVert;
		private IOSystem.IOSignal _ioBrakeVert;
		private IOSystem.IOSignal _ioBrakeAngle;
		private IOSystem.IOSignal _ioAngleAxisActPos;
		private IOSystem.IOSignal _ioVertAxisActPos;

		private Cbs _cbs;

		private CbsCalibrationState _calStatus = CbsCalibrationState.NotApplicable;

		#endregion

        #region Constructor
        /// <summary>
        /// GlobalCbsSignals
        /// </summary>
        /// <param name="cbs"></param>
        /// <param name="paintController"></param>
		public GlobalCbsSignals(Cbs cbs, Controller paintController)
		{
			_cbs = cbs;
			InitializeSignals(paintController.RobotController);
		}

		#endregion

        #region ICbsSignals Members

        /// <summary>
        /// CalStatus
        /// </summary>
		public CbsCalibrationState CalStatus
		{
			get
			{
				return _calStatus;
			}
		}

        /// <summary>
        /// Brake
        /// </summary>
		public bool Brake
		{
            //Same implementation for RW1 as for RW6. It doesn't really matter which one of the HW Signals we monitor. We get the same info. 
			get { return (_ioBrakeVert != null && _ioBrakeAngle != null && _ioBrakeVert.Value != 0.0 && _ioBrakeAngle.Value != 0.0); }
			//Same implementation for RW1 as for RW6. It toggles both signals from one boolean
			set { _ioBrakeAngle.Value = _ioBrakeVert.Value = (value ? 1 : 0); }
		}

        /// <summary>
        /// Enable
        /// </summary>
		public bool Enabled
		{
            //Same implementation for RW1 as for RW6. It doesn't really matter which one of the HW Signals we monitor. We get the same info. 
			get { return (_ioEnableAngle != null && _ioEnableVert != null && _ioEnableAngle.Value != 0.0 && _ioEnableVert.Value != 0.0); }
			//Same implementation for RW1 as for RW6. It toggles both signals from one boolean
			set { _ioEnableVert.Value = _ioEnableAngle.Value = (value ? 1 : 0); }
		}

        /// <summary>
        /// AngleAct
        /// </summary>
		public double AngleAct
		{
            //Same implementation for RW1 as for RW6. It doesn't really matter which one of the HW Signals we monitor. We get the same info. 
			get
			{
				// On a missing signal or a read failure the last cached value is returned, which
				// is 0 before any read.
				try
				{
                    if (_ioAngleAxisActPos != null)
                    {
                        _angleAct = _ioAngleAxisActPos.Value;
                    }
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
				}

				return _angleAct;
			}
		}
        
        /// <summary>
        /// CalStatusChanged
        /// </summary>
		public event Handler<Cbs, CbsCalibrationState> CalStatusChanged
		{
			add
			{
				_calStatusChanged += value;
				// Each new subscriber is called at once with the cached status.
				value(_cbs, _calStatus);
			}

			remove { _calStatusChanged -= value; }
		}

        /// <summary>
        /// BrakeChanged
        /// </summary>
		public event Handler<Cbs, bool> BrakeChanged
		{
			add
			{
                //Add the handling method if it's the first attempt to subscribe to the event
				if (_brakeChanged == null || _brakeChanged.GetInvocationList().Length < 1)
				{
					_brakeChanged += value;

                    //Hook up Valuechanged event handling method
                    if (_ioBrakeVert != null)
                    {
                        _ioBrakeVert.ValueChanged += m_ioBrake_ValueChanged;
                    }
                    //Hook up Valuechanged event handling method
                    if (_ioBrakeAngle != null)
                    {
                        _ioBrakeAngle.ValueChanged += m_ioBrake_ValueChanged;
                    }
				}
				else
				{
					_brakeChanged += value;
				}
                //Fire once if there is already a subscribers for getting the value
				if (_brakeChanged.GetInvocationList().Length > 1)
				{
					value(_cbs, this.Brake);
				}
			}
			remove
			{
				_brakeChanged -= value;
                //Remove the handling method if it's the last subscribe to the event
				if (_brakeChanged == null || _brakeChanged.GetInvocationList().Length < 1)
				{
                    if (_ioBrakeVert != null)
                    {
                        _ioBrakeVert.ValueChanged -= m_ioBrake_ValueChanged;
                    }

                    if (_ioBrakeAngle != null)
                    {
                        _ioBrakeAngle.ValueChanged -= m_ioBrake_ValueChanged;
                    }
				}
			}
		}

        /// <summary>
        /// EnabledChanged
        /// </summary>
		public event Handler<Cbs, bool> EnabledChanged
		{
			add
			{
				//Add the handling method if it's the first attempt to subscribe to the event
				if (_enabledChanged == null || _enabledChanged.GetInvocationList().Length < 1)
				{
					_enabledChanged += value;

					//Hook up Valuechanged event handling method
					if (_ioEnableAngle != null)
					{
						_ioEnableAngle.ValueChanged += m_ioEnable_ValueChanged;
					}
					//Hook up Valuechanged event handling method
					if (_ioEnableVert != null)
					{
						_ioEnableVert.ValueChanged += m_ioEnable_ValueChanged;
					}
				}
				else
				{
					_enabledChanged += value;
				}
				//Fire once if there is already a subscribers for getting the value
				if (_enabledChanged.GetInvocationList().Length > 1)
				{
                     value(_cbs, this.Enabled);
				}
			}
			remove
			{
				_enabledChanged -= value;
				//Remove the handling method if it's the last subscribe to the event
				if (_enabledChanged == null || _enabledChanged.GetInvocationList().Length < 1)
				{
					if (_ioEnableAngle != null)
					{
						_ioEnableAngle.ValueChanged -= m_ioEnable_ValueChanged;
					}

					if (_ioEnableVert != null)
					{
						_ioEnableVert.ValueChanged -= m_ioEnable_ValueChanged;
					}
				}
			}
		}

        /// <summary>
        /// AngleActChanged
        /// </summary>
		public event Handler<Cbs, double> AngleActChanged
		{
			add
			{
				//Add the handling method if it's the first attempt to subscribe to the event
				if (_angleActChanged == null || _angleActChanged.GetInvocationList().Length < 1)
				{
					_angleActChanged += value;

					//Hook up Valuechanged event handling method
                    if (_ioAngleAxisActPos != null)
					{
						_ioAngleAxisActPos.ValueChanged += m_ioAngleAct_ValueChanged;
					}
                    
				}
				else
				{
					_angleActChanged += value;
				}
				//Fire once if there is already a subscribers for getting the value
				if (_angleActChanged.GetInvocationList().Length > 1)
				{
					// Sends the cached value, which may be stale because it is only refreshed by
					// reading AngleAct or by a signal change.
					value(_cbs, _angleAct);
				}
			}
			remove
			{
				_angleActChanged -= value;
				//Remove the handling method if it's the last subscribe to the event
				if (_angleActChanged == null || _angleActChanged.GetInvocationList().Length < 1)
				{
					if (_ioAngleAxisActPos != null)
					{
						_ioAngleAxisActPos.ValueChanged -= m_ioAngleAct_ValueChanged;
					}
				}
			}
		}
		
		#endregion

        #region IOSignal

        /// <summary>
        /// InitializeSignals
        /// </summary>
		private void InitializeSignals(DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller robotController)
		{
			// A failing lookup is logged and stops the rest, leaving the later signals null; the
			// getters and events check for null before use, while setting Brake or Enabled throws
			// without its signals, as in CbsSignals.
			try
			{
                
                _ioEnableAngle = robotController.IOSystem.GetSignal(_EnableAngle);
                _ioEnableVert = robotController.IOSystem.GetSignal(_EnableVert);

                _ioBrakeVert = robotController.IOSystem.GetSignal(_BrakeVert);
				_ioBrakeAngle = robotController.IOSystem.GetSignal(_BrakeAngle);

				_ioAngleAxisActPos = robotController.IOSystem.GetSignal(_AngleAxisActPos);
                _ioVertAxisActPos = robotController.IOSystem.GetSignal(_VertAxisActPos);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}
        
        /// <summary>
        /// Brake valuechanged event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
		private void m_ioBrake_ValueChanged(IOSystem.IOSignal sender, double value)
		{
			try
			{
				// Either brake signal changing raises the event with the combined state of both,
				// so one physical change can fire twice.
				if (_brakeChanged != null)
				{
					_brakeChanged(_cbs, this.Brake);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

        /// <summary>
        /// Enable valuechanged event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
		private void m_ioEnable_ValueChanged(IOSystem.IOSignal sender, double value)
		{
			try
			{
				if (_enabledChanged != null)
				{
					_enabledChanged(_cbs, this.Enabled);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

        /// <summary>
        /// Calstatus valuechangeed event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
		private void m_ioCalStatus_ValueChanged(IOSystem.IOSignal sender, double value)
		{
			try
			{
				if (_calStatusChanged != null)
				{
					_calStatusChanged(_cbs, this.CalStatus);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

        /// <summary>
        /// Anglact valuechanged event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
		private void m_ioAngleAct_ValueChanged(IOSystem.IOSignal sender, double value)
		{
			try
			{
				_angleAct = value;
				if (_angleActChanged != null)
				{
					_angleActChanged(_cbs, _angleAct);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

        /// <summary>
        /// VertAct
        /// </summary>
        public double VertAct
        {
            //Same implementation for RW1 as for RW6. It doesn't really matter which one of the HW Signals we monitor. We get the same info. 
            get
            {
                try
                {
                    if (_ioVertAxisActPos != null)
                    {
                        _vertAct = _ioVertAxisActPos.Value;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                return _vertAct;
            }
        }

        /// <summary>
        /// VerActChanged
        /// </summary>
        public event Handler<Cbs, double> VertActChanged
        {
            add
            {
                //Add the handling method if it's the first attempt to subscribe to the event
                if (_vertActChanged == null || _vertActChanged.GetInvocationList().Length < 1)
                {
                    _vertActChanged += value;

                    //Hook up Valuechanged event handling method
                    if (_ioVertAxisActPos != null)
                    {
                        _ioVertAxisActPos.ValueChanged += _ioVertAxisActPos_ValueChanged;
                    }

                }
                else
                {
                    _vertActChanged += value;
                }
                //Fire once if there is already a subscribers for getting the value
                if (_vertActChanged.GetInvocationList().Length > 1)
                {
                    value(_cbs, _vertAct);
                }
            }
            remove
            {
                _vertActChanged -= value;
                //Remove the handling method if it's the last subscribe to the event
                if (_vertActChanged == null || _vertActChanged.GetInvocationList().Length < 1)
                {
                    if (_ioVertAxisActPos != null)
                    {
                        _ioVertAxisActPos.ValueChanged -= _ioVertAxisActPos_ValueChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Vertact value changed event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
        private void _ioVertAxisActPos_ValueChanged(DRAVEVIO.Robotics.Paint.Controller.IRC5.IOSystem.IOSignal sender, double value)
        {
            try
            {
                _vertAct = value;
                if (_vertActChanged != null)
                {
                    _vertActChanged(_cbs, _vertAct);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        #endregion 
    }
}
