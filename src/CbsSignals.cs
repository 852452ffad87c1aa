/*
 * Wraps four named IO signals of a robot controller (calibration status, brake, enable and
 * horizontal angle) as typed properties and events of a Cbs. The constructor looks the signals up
 * once. The properties then read or write live values, and the calibration state and angle are
 * also cached so that a missing signal or a failed read returns the last known value. Each of the
 * four signal-backed events keeps its own delegate and attaches to the matching signal's
 * ValueChanged only while it has at least one subscriber. The private handlers re-read or store
 * the new value and forward it to subscribers with the Cbs as sender.
 */
using DRAVEVIO.Robotics.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.IOSystem;
using DRAVEVIO.Robotics.Paint.Logging;
using System;
using System.Runtime.CompilerServices;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// Class for handling CBS signals.
    /// </summary>
    public class CbsSignals : ICbsSignals
    {
        #region *** Member Variables ***

        // Name of system inputs/outputs
        private const string _ioCalStatus = "H1CalStatus";
        /// <summary>
        /// These names are looked up once, in InitializeSignals during construction, and are not
        /// used again afterwards.
        /// </summary>
        private const string _ioBrake = "H1Brake";
        private const string _ioEnable = "H1Enable";
        private const string _ioAngleAct = "H1AngleAct";

        // Signal storing variables
        private double m_AngleAct;
        private double m_VertAct;
        /// <summary>
        /// Holds the last mapped calibration state; until a read succeeds it keeps the enum's
        /// default value.
        /// </summary>
        private CbsCalibrationState m_CalStatus;

        // Event handlers for external users
        private event Handler<Cbs,bool>                 m_EnabledChanged;
        private event Handler<Cbs,double>               m_AngleActChanged;
        private event Handler<Cbs,bool>                 m_BrakeChanged;
        private event Handler<Cbs,CbsCalibrationState>      m_CalStatusChanged;

        // CBS signal objects
        private IOSignal m_ioCalStatus;
        private IOSignal m_ioBrake;
        private IOSignal m_ioEnable;
        private IOSignal m_ioAngleAct;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for Cbs signals
        /// </summary>
        public CbsSignals(Cbs cbs, Controller paintController)
        {
            _cbs = cbs;
            InitializeSignals(paintController.RobotController);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Whether the cbs has been calibrated
        /// </summary>
        public CbsCalibrationState CalStatus
        {
            get
            {
                try
                {
                    // A read failure is logged and the last cached state is returned.
                    if (m_ioCalStatus != null)
                        switch ((int)m_ioCalStatus.Value)
                        {
                            // The signal value is truncated to int, so 1.7 maps to
                            // Point1Calibrated, while a value outside 0 to 2, such as 3, leaves
                            // the cached state unchanged.
                            case 0:
                                m_CalStatus = CbsCalibrationState.NotCalibrated;
                                break;
                            case 1:
                                m_CalStatus = CbsCalibrationState.Point1Calibrated;
                                break;
                            case 2:
                                m_CalStatus = CbsCalibrationState.Point2Calibrated;
                                break;
                        }
                }
                catch(Exception e)
                {
                    Log.Exception(e);
                }

                return this.m_CalStatus;
            }
        }

        /// <summary>
        /// Whether the brake is turned on.
        /// </summary>
        public bool Brake
        {
            get
            {
                // A missing signal reads as false; any nonzero value, for example 0.5, reads as
                // true.
                return m_ioBrake != null && m_ioBrake.Value != 0 ? true : false;
            }
            set
            {
                // Writes 1 or 0 straight to the signal; nothing is cached on this path.
                m_ioBrake.Value = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Gets a value indicating if the cbs is enabled
        /// </summary>
        public bool Enabled
        {
            get
            {
                // Same rule as Brake: a missing signal gives false, and any nonzero value gives
                // true.
                return m_ioEnable != null && m_ioEnable.Value != 0 ? true : false;
            }
            set
            {
                m_ioEnable.Value = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Gets the constantly updated horizontal angle of the spindle.
        /// </summary>
        public double AngleAct
        {
            get
            {
                try
                {
                    // On a missing signal or a read failure the last cached value is returned.
                    if (m_ioAngleAct != null)
                    {
                        m_AngleAct = m_ioAngleAct.Value;
                    }
                }
                catch(Exception e)
                {
                    Log.Exception(e);
                }
                
                return m_AngleAct;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Eventhandler for the CalStatus property
        /// </summary>
        public event Handler<Cbs, CbsCalibrationState> CalStatusChanged
        {
            add
            {
                // Only the first subscriber attaches the signal handler, so the controller signal
                // is listened to only while someone is subscribed. If the signal was not found,
                // subscribers are kept but are never called from it.
                if (m_CalStatusChanged == null || m_CalStatusChanged.GetInvocationList().Length < 1)
                {
                    m_CalStatusChanged += value;
                    if (m_ioCalStatus != null)
                        m_ioCalStatus.ValueChanged += new Handler<IOSignal, double>(m_ioCalStatus_ValueChanged);
                }
                else
                {
                    m_CalStatusChanged += value;
                }


                // Only the second and later subscribers get an immediate call, and it carries the
                // cached field without reading the signal. The first subscriber waits for the next
                // signal change.
                if (m_CalStatusChanged.GetInvocationList().Length > 1)
                {
                    value(_cbs, m_CalStatus);
                }
            }
            remove
            {
                // Removing with a new delegate instance works because delegates compare equal by
                // target and method. The signal handler is detached once the last subscriber has
                // left.
                m_CalStatusChanged -= value;

                if (m_CalStatusChanged == null || m_CalStatusChanged.GetInvocationList().Length < 1)
                {
                    if (m_ioCalStatus != null)
                        m_ioCalStatus.ValueChanged -= new Handler<IOSignal, double> (m_ioCalStatus_ValueChanged);
                }
            }
        }

        /// <summary>
        /// Eventhandler for the Brake property
        /// </summary>
        public event Handler<Cbs, bool> BrakeChanged
        {
            add
            {
                // Same attach-on-first-subscriber scheme as CalStatusChanged.
                if (m_BrakeChanged == null || m_BrakeChanged.GetInvocationList().Length < 1)
                {
                    m_BrakeChanged += value;
                    if (m_ioBrake != null)
                        m_ioBrake.ValueChanged += new Handler<IOSignal, double> (m_ioBrake_ValueChanged);
                }
                else
                {
                    m_BrakeChanged += value;
                }


                // Unlike CalStatusChanged, the immediate call reads the Brake property, so the new
                // subscriber gets the live signal value.
                if (m_BrakeChanged.GetInvocationList().Length > 1)
                {
                    value(_cbs, Brake);
                }
            }
            remove
            {
                m_BrakeChanged -= value;

                if (m_BrakeChanged == null || m_BrakeChanged.GetInvocationList().Length < 1)
                {
                    if (m_ioBrake != null)
                        m_ioBrake.ValueChanged -= new Handler<IOSignal, double> (m_ioBrake_ValueChanged);
                }
            }
        }

        /// <summary>
        /// Eventhandler for the Enabled property
        /// </summary>
        public event Handler<Cbs, bool> EnabledChanged
        {
            add
            {
                // Same attach-on-first-subscriber scheme as BrakeChanged.
                if (m_EnabledChanged == null || m_EnabledChanged.GetInvocationList().Length < 1)
                {
                    m_EnabledChanged += value;
                    if (m_ioEnable != null)
                        m_ioEnable.ValueChanged += new Handler<IOSignal, double> (m_ioEnable_ValueChanged);
                }
                else
                {
                    m_EnabledChanged += value;
                }

        
                // The immediate call reads Enabled, so it reflects the signal at the moment of
                // subscribing.
                if (m_EnabledChanged.GetInvocationList().Length > 1)
                {
                    value(_cbs, Enabled);
                }
            }
            remove
            {
                m_EnabledChanged -= value;

                if (m_EnabledChanged == null || m_EnabledChanged.GetInvocationList().Length < 1)
                {
                    if (m_ioEnable != null)
                        m_ioEnable.ValueChanged -= new Handler<IOSignal, double> (m_ioEnable_ValueChanged);
                }
            }
        }

        /// <summary>
        /// Eventhandler for the AngleAct property
        /// </summary>
        public event Handler<Cbs, double> AngleActChanged
        {
            add
            {
                // Same attach-on-first-subscriber scheme as the other events.
                if (m_AngleActChanged == null || m_AngleActChanged.GetInvocationList().Length < 1)
                {
                    m_AngleActChanged += value;
                    if (m_ioAngleAct != null)
                        m_ioAngleAct.ValueChanged += new Handler<IOSignal, double> (m_ioAngleAct_ValueChanged);
                }
                else
                {
                    m_AngleActChanged += value;
                }


                // The cached angle is passed as is, so it is only as recent as the last AngleAct
                // read or angle change notification.
                if (m_AngleActChanged.GetInvocationList().Length > 1)
                {
                    value(_cbs, m_AngleAct);
                }
            }
            remove
            {
                m_AngleActChanged -= value;

                if (m_AngleActChanged == null || m_AngleActChanged.GetInvocationList().Length < 1)
                {
                    if (m_ioAngleAct != null)
                        m_ioAngleAct.ValueChanged -= new Handler<IOSignal, double> (m_ioAngleAct_ValueChanged);
                }
            }
        }


        #endregion

        #region Methods

        /// <summary>
        /// IO Signal acess methods
        /// </summary>
        /// <param name="robotController"></param>
        private void InitializeSignals(DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller robotController)
        {
            // Lookups run in this order, and the first one that throws ends the block. If the
            // brake lookup throws, brake, enable and angle all stay null while the calibration
            // status signal is still set.
            try
            {
                m_ioCalStatus = robotController.IOSystem.GetSignal(_ioCalStatus);
                m_ioBrake = robotController.IOSystem.GetSignal(_ioBrake);
                m_ioEnable = robotController.IOSystem.GetSignal(_ioEnable);
                m_ioAngleAct = robotController.IOSystem.GetSignal(_ioAngleAct);
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }

        }
        #endregion

        #region Eventhandlers
        private void m_ioBrake_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                // The value sent by the signal is ignored, because Brake re-reads it. An exception
                // from a subscriber is logged here and stops the subscribers after it in the
                // invocation list.
                if (m_BrakeChanged != null)
                    m_BrakeChanged(_cbs, Brake);
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
        }

        private void m_ioEnable_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                // Forwards the re-read Enabled value; subscriber exceptions are handled the same
                // way as for Brake.
                if (m_EnabledChanged != null)
                    m_EnabledChanged(_cbs, Enabled);
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
        }

        private void m_ioCalStatus_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                // Reading CalStatus here refreshes the cache from the signal.
                if (m_CalStatusChanged != null)
                    m_CalStatusChanged(_cbs, CalStatus);
            }
            catch(Exception e)
            {
                Log.Exception(e);

            }
        }

        private void m_ioAngleAct_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                // Storing the pushed value first keeps the AngleAct getter and the immediate call
                // for later subscribers current without another signal read.
                m_AngleAct = value;
                if (m_AngleActChanged != null)
                    m_AngleActChanged(_cbs, m_AngleAct);
            }
            catch(Exception e)
            {
                Log.Exception(e);
                
            }
        }

        /// <summary>
        /// The Cbs handed to every event as sender; it is set once, by the constructor.
        /// </summary>
        private Cbs _cbs;

        /// <summary>
        /// The plain station reads no vertical-axis signal, so this stays at its cached value.
        /// </summary>
        public double VertAct
        {
            get { return m_VertAct; }
        }

        /// <summary>
        /// Vertical position change eventhandler. Never raised.
        /// </summary>
        public event Handler<Cbs, double> VertActChanged;
        #endregion
    }
}
