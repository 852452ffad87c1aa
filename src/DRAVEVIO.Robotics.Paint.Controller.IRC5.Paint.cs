/*
 * Exposes one paint applicator's controller IO signals (enable, brush, brush table, error) as
 * properties and change events, and sends applicator commands through the paint controller's
 * command channel. The signal names are built from the applicator's prefix, and the signals are
 * looked up once, in the constructor. Each change event hooks its IO signal only while it has
 * subscribers. The cavity classes read the cavity list from the RobApi2 connection and republish
 * it as immutable items whenever the controller reports a cavity change.
 */
using System;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using DRAVEVIO.Robotics.Paint.PIB;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.IOSystem;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    #region Applicator

    /// <summary>
    /// Wraps one applicator of a mechanical unit. Every signal-backed member checks its signal for
    /// null, because a failed lookup during construction leaves the field unset.
    /// </summary>
    public class Applicator
    {

        #region Private Types

        // IO names that lack proper prefix
        private const string _ioEnabled = "{0}Enable";
        /// <summary>
        /// Format patterns whose only placeholder takes Prefix; with prefix "App1" this pattern
        /// gives the signal name "App1Brush".
        /// </summary>
        private const string _ioBrush = "{0}Brush";
        private const string _ioBrushTable = "{0}BrushTable";
        private const string _ioError = "{0}Error";

        /// <summary>
        /// Set only by InitializeSignals; any of these stays null if the lookup threw, and callers
        /// treat null as "signal not available".
        /// </summary>
        private IOSignal m_ioEnabled;
        private IOSignal m_ioBrush;
        private IOSignal m_ioBrushTable;
        private IOSignal m_ioError;

        private MechanicalUnit _mechanicalUnit = null;

        /// <summary>
        /// Filled lazily by the PIB property and kept for later calls.
        /// </summary>
        private PIB.PIB _pib = null;

        /// <summary>
        /// Used unchanged as the signal-name prefix.
        /// </summary>
        private string _xmlElementApplicator = null;

        /// <summary>
        /// Backing delegates for the public events; their add and remove accessors decide when the
        /// matching IO handler is attached or detached.
        /// </summary>
        private event Handler<Applicator, bool> _errorChangedEventHandler;
        private event Handler<Applicator, bool> _enabledChangedEventHandler;
        private event Handler<Applicator, int> _brushChangedEventHandler;
        private event Handler<Applicator, int> _brushTableChangedEventHandler;


        #endregion Private Types

        #region Public Members

        /// <summary>
        /// Resolves all IO signals at once, so the mechanical unit's paint controller, robot
        /// controller and IO system must already be reachable here.
        /// </summary>
        internal Applicator(MechanicalUnit mechanicalUnit, string xmlElement)
        {
            _xmlElementApplicator = xmlElement;
            _mechanicalUnit = mechanicalUnit;

            InitializeSignals();
        }

        public MechanicalUnit MechanicalUnit
        {
            get
            {
                return _mechanicalUnit;
            }
        }

        /// <summary>
        /// Reads the shared PIB instance on first use and caches it. If reading Instance throws,
        /// the exception is logged and null is returned, and the next access tries again because
        /// the field is still null.
        /// </summary>
        PIB.PIB PIB
        {
            get
            {
                try
                {
                    if (_pib == null)
                        _pib = global::DRAVEVIO.Robotics.Paint.PIB.PIB.Instance;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                return _pib;
            }
        }

        /// <summary>
        /// Built on every call from the paint controller's HomePath, e.g. "X" gives "X/Brushes/".
        /// </summary>
        public string Path
        {
            get { return this.MechanicalUnit.PaintController.HomePath + "/Brushes/"; }
        }

        private string _systemPath = string.Empty;


        /// <summary>
        /// Returns the constructor's element string as-is; if that was null, string.Format in
        /// InitializeSignals inserts an empty string, so names such as "Enable" are looked up
        /// without a prefix.
        /// </summary>
        public string Prefix
        {
            get
            {
                try
                {
                    return _xmlElementApplicator;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Forwards to the PIB's active brush device; returns null when the PIB is unavailable or
        /// reading it throws.
        /// </summary>
        public BrushDevice ActiveBrushDevice
        {
            get
            {
                try
                {
                    if (this.PIB != null)
                        return this.PIB.ActiveBrushDevice;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                return null;
            }
        }

        /// <summary>
        /// Reads false unless both the Enable and the Error signals were found; any non-zero signal
        /// value counts as an error. The setter writes 1 or 0 under the same condition and
        /// otherwise does nothing.
        /// </summary>
        public bool Error
        {
            get
            {
                // Spray Set devices probably do not have any Error output 
                if (m_ioEnabled == null || m_ioError == null)
                    return false;

                return m_ioError.Value != 0;
            }
            set
            {
                // Spray Set devices probably do not have any Error output 
                if (m_ioEnabled != null && m_ioError != null)
                    m_ioError.Value = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Fixed at 1; CalibrateRotationSensor sends it as its only command argument.
        /// </summary>
        public int Index
        {
            get { return 1; }
        }

        /// <summary>
        /// Last brush value seen, -1 until the signal has been read or has reported a change.
        /// </summary>
        private int _brush = -1;

        /// <summary>
        /// Refreshes the cache from the signal on each read; the cast truncates the double, so 3.9
        /// becomes 3. If the signal is missing or the read throws, the last cached value is
        /// returned.
        /// </summary>
        public int Brush
        {
            get
            {
                try
                {
                    if (m_ioBrush != null)
                        _brush = (int)m_ioBrush.Value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                return _brush;
            }
        }

        /// <summary>
        /// The first subscriber attaches the IO handler. The current value is pushed at once only
        /// when the invocation list then has more than one entry, so the very first subscriber sees
        /// nothing until the signal changes, while a second one gets Brush immediately.
        /// </summary>
        public event Handler<Applicator, int> BrushChanged
        {
            add
            {
                if (_brushChangedEventHandler == null || _brushChangedEventHandler.GetInvocationList().Length < 1)
                {
                    _brushChangedEventHandler += value;

                    if (m_ioBrush != null)
                        m_ioBrush.ValueChanged += m_ioBrush_ValueChanged;
                }
                else
                    _brushChangedEventHandler += value;

                // Pass current Value to new suscriber
                if (_brushChangedEventHandler.GetInvocationList().Length > 1)
                    value(this, Brush);
            }
            // Once removal empties the delegate, which becomes null, the IO handler is detached so
            // the signal no longer calls into this object.
            remove
            {
                _brushChangedEventHandler -= value;

                if (_brushChangedEventHandler == null || _brushChangedEventHandler.GetInvocationList().Length < 1)
                {
                    if (m_ioBrush != null)
                        m_ioBrush.ValueChanged -= m_ioBrush_ValueChanged;
                }
            }
        }

        /// <summary>
        /// Updates the cache before raising, so a handler that reads Brush sees the new value; a
        /// handler's exception is logged and not passed on.
        /// </summary>
        private void m_ioBrush_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                _brush = (int)value;

                if (_brushChangedEventHandler != null)
                    _brushChangedEventHandler(this, _brush);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Same attach, detach and push-on-subscribe rules as BrushChanged, applied to the brush
        /// table signal.
        /// </summary>
        public event Handler<Applicator, int> BrushTableChanged
        {
            add
            {
                if (_brushTableChangedEventHandler == null || _brushTableChangedEventHandler.GetInvocationList().Length < 1)
                {
                    _brushTableChangedEventHandler += value;

                    if (m_ioBrushTable != null)
                        m_ioBrushTable.ValueChanged += m_ioBrushTable_ValueChanged;
                }
                else
                    _brushTableChangedEventHandler += value;

                // Pass current Value to new suscriber
                if (_brushTableChangedEventHandler.GetInvocationList().Length > 1)
                    value(this, this.BrushTable);
            }
            remove
            {
                _brushTableChangedEventHandler -= value;

                if (_brushTableChangedEventHandler == null || _brushTableChangedEventHandler.GetInvocationList().Length < 1)
                {
                    if (m_ioBrushTable != null)
                        m_ioBrushTable.ValueChanged -= m_ioBrushTable_ValueChanged;
                }
            }
        }

        /// <summary>
        /// Stores the truncated value, then raises; exceptions from handlers are logged.
        /// </summary>
        private void m_ioBrushTable_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                _brushTable = (int)value;

                if (_brushTableChangedEventHandler != null)
                    _brushTableChangedEventHandler(this, _brushTable);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Last brush table value seen, -1 until first read or change.
        /// </summary>
        private int _brushTable = -1;

        /// <summary>
        /// Reads the signal on each access and falls back to the cached value if the signal is
        /// missing or the read throws.
        /// </summary>
        public int BrushTable
        {
            get
            {
                try
                {
                    if (m_ioBrushTable != null)
                        _brushTable = (int)m_ioBrushTable.Value;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                return _brushTable;
            }
        }


        /// <summary>
        /// Same subscription pattern as BrushChanged, for the enable signal.
        /// </summary>
        public event Handler<Applicator, bool> EnabledChanged
        {
            add
            {
                if (_enabledChangedEventHandler == null || _enabledChangedEventHandler.GetInvocationList().Length < 1)
                {
                    _enabledChangedEventHandler += value;

                    if (m_ioEnabled != null)
                        m_ioEnabled.ValueChanged += m_ioEnabled_ValueChanged;
                }
                else
                    _enabledChangedEventHandler += value;

                // Pass current Value to new suscriber
                if (_enabledChangedEventHandler.GetInvocationList().Length > 1)
                    value(this, Enabled);
            }
            remove
            {
                _enabledChangedEventHandler -= value;

                if (_enabledChangedEventHandler == null || _enabledChangedEventHandler.GetInvocationList().Length < 1)
                {
                    if (m_ioEnabled != null)
                        m_ioEnabled.ValueChanged -= m_ioEnabled_ValueChanged;
                }
            }
        }

        /// <summary>
        /// Ignores the value argument and raises with Enabled, which reads the signal again.
        /// </summary>
        private void m_ioEnabled_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                if (_enabledChangedEventHandler != null)
                    _enabledChangedEventHandler(this, Enabled);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// False when the signal is missing; otherwise any non-zero value means enabled. The setter
        /// writes 1 or 0 only if the signal exists.
        /// </summary>
        public bool Enabled
        {
            get
            {
                if (m_ioEnabled == null)
                    return false;

                return m_ioEnabled.Value == 0 ? false : true;
            }
            set
            {
                // Spray Set devices probably do not have any Enabled output 
                if (m_ioEnabled != null)
                    m_ioEnabled.Value = value == true ? 1 : 0;
            }
        }
        /// <summary>
        /// Same subscription pattern, for the error signal; note that Error also reads false when
        /// the enable signal is missing.
        /// </summary>
        public event Handler<Applicator, bool> ErrorChanged
        {
            add
            {
                if (_errorChangedEventHandler == null || _errorChangedEventHandler.GetInvocationList().Length < 1)
                {
                    _errorChangedEventHandler += value;

                    if (m_ioError != null)
                        m_ioError.ValueChanged += m_ioError_ValueChanged;
                }
                else
                    _errorChangedEventHandler += value;

                // Pass current Value to new suscriber
                if (_errorChangedEventHandler.GetInvocationList().Length > 1)
                    value(this, Error);
            }
            remove
            {
                _errorChangedEventHandler -= value;

                if (_errorChangedEventHandler == null || _errorChangedEventHandler.GetInvocationList().Length < 1)
                {
                    if (m_ioError != null)
                        m_ioError.ValueChanged -= m_ioError_ValueChanged;
                }
            }
        }


        /// <summary>
        /// Raises with the Error property, which depends on both the enable and the error signal.
        /// </summary>
        private void m_ioError_ValueChanged(IOSignal sender, double value)
        {
            try
            {
                if (_errorChangedEventHandler != null)
                    _errorChangedEventHandler(this, Error);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        #endregion Public Members

        #region Commands

        /// <summary>
        /// Looks up the signals in the order Enable, BrushTable, Brush, Error. An exception from
        /// any lookup is logged and skips the lookups after it, leaving those fields null.
        /// </summary>
        void InitializeSignals()
        {
            try
            {
                IOSystem.IOSystem ioSys = this.MechanicalUnit.PaintController.RobotController.IOSystem;

                // IO names that lack proper prefix
                m_ioEnabled = ioSys.GetSignal(string.Format(_ioEnabled, this.Prefix));
                m_ioBrushTable = ioSys.GetSignal(string.Format(_ioBrushTable, this.Prefix));
                m_ioBrush = ioSys.GetSignal(string.Format(_ioBrush, this.Prefix));
                m_ioError = ioSys.GetSignal(string.Format(_ioError, this.Prefix));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Sends ApplicatorEnable with no arguments and the default timeout; true only for an Ok
        /// result, otherwise the failure or exception is logged and false is returned.
        /// </summary>
        public bool Enable()
        {
            try
            {
                CommandResult result;

                result = this._mechanicalUnit.PaintController.PCP.ExecuteCommand(CommandId.ApplicatorEnable, null);

                if (result.Result == CommandResultCode.Ok)
                    return true;
                else
                    Log.Msg(Log.Severity.Error, this.GetType().ToString() + "::Enable()::Failed!");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Runs calibration for Index with a 20000 ms timeout. Ok and Timeout are returned as they
        /// are. For any other result, the data text is split on spaces and the fourth token is read
        /// as the code, e.g. "a b c 5" gives code 5. With fewer tokens, or a token that does not
        /// parse, the method falls through to CommandFailed.
        /// </summary>
        public CommandResultCode CalibrateRotationSensor()
        {
            try
            {
                CommandResult result;
                Int32 timeOut = 20000;

                result = this._mechanicalUnit.PaintController.PCP.ExecuteCommand(CommandId.CalibrateRotationSensor, new object[] { this.Index }, timeOut);

                if (result.Result == CommandResultCode.Ok)
                    return CommandResultCode.Ok;
                else if (result.Result == CommandResultCode.Timeout)
                {
                    Log.Msg(Log.Severity.Error, "Command timed out!");
                    return CommandResultCode.Timeout;
                }
                else if (result != null && !String.IsNullOrEmpty(result.Data))
                {
                    string[] values = result.Data.Split(' ');

                    if (values != null && values.Length > 3)
                        return (CommandResultCode)Int32.Parse(values[3]);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            Log.Msg(Log.Severity.Error, "Command failed!");
            return CommandResultCode.CommandFailed;
        }

        /// <summary>
        /// Mirror of Enable, using ApplicatorDisable.
        /// </summary>
        public bool Disable()
        {
            try
            {
                CommandResult result;

                result = this._mechanicalUnit.PaintController.PCP.ExecuteCommand(CommandId.ApplicatorDisable, null);

                if (result.Result == CommandResultCode.Ok)
                    return true;
                else
                    Log.Msg(Log.Severity.Error, this.GetType().ToString() + "::Disable()::Failed!");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Writes the table to the PIB's active brush device, not to the IO signal, and returns the
        /// assigned value. Returns -1 when there is no PIB or no active device, or on an exception.
        /// BrushTableChanged fires only if the controller then changes the signal.
        /// </summary>
        public int SetBrushTable(int table)
        {
            try
            {
                if (this.PIB != null && this.PIB.ActiveBrushDevice != null)
                    return this.PIB.ActiveBrushDevice.BrushTable = table;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return -1;
        }

        #endregion Commands

    }

    #endregion Applicator

    #region Cavity

    namespace Cavity
    {
        /// <summary>
        /// Immutable snapshot of one cavity; NamedMaterial holds the alias resolved when the item
        /// was built.
        /// </summary>
        public class CavityItem : ICavityItem
        {
            public CavityItem(int no, string name, int material, int cleaned, string sequence, string namedMaterial)
            {
                No = no;
                Name = name;
                Material = material;
                Cleaned = cleaned;
                Sequence = sequence;
                NamedMaterial = namedMaterial;
            }

            public int No { get; private set; }
            public string Name { get; private set; }
            public int Material { get; private set; }
            public int Cleaned { get; private set; }
            public string Sequence { get; private set; }
            public string NamedMaterial { get; private set; }
        }

        /// <summary>
        /// Adapts the RobApi2 cavity service for one MaterialChange to ICavity. The controller
        /// subscription is made once and shared by all local subscribers.
        /// </summary>
        public class CavityRw6 : ICavity
        {
            #region ImplementMethodAndPrimitives

            private MaterialChange _materialChange;
            /// <summary>
            /// Guarded by _subscriptionLock when set in add; reset in the worker if attaching to
            /// the controller fails.
            /// </summary>
            private bool _isSubscribed;
            private object _subscriptionLock = new object();

            public CavityRw6(MaterialChange materialChange)
            {
                _materialChange = materialChange;
            }
            public IEnumerable<ICavityItem> Cavities
            {
                get { return GetCavities(); }
            }
            private event Handler<IEnumerable<ICavityItem>> _cavityChanged;

            /// <summary>
            /// Queries the controller on every call and resolves each material number to its alias,
            /// so each call makes one round trip plus one mapping lookup per cavity.
            /// </summary>
            private IEnumerable<ICavityItem> GetCavities()
            {
                var list = new List<ICavityItem>();
                foreach (var item in _materialChange.PaintController.RobApi2Connection.Paint.Cavity.GetCavities())
                {
                    list.Add(new CavityItem(item.No, item.Name, item.Material, item.Cleaned, item.Sequence, GetNamedMaterial(item.Material)));
                }

                return list.ToList();
            }

            /// <summary>
            /// Sends a freshly read list to the current subscribers, reading the cavities even if
            /// nothing else has changed.
            /// </summary>
            private void FireCavityChanged()
            {
                if (_cavityChanged != null)
                    _cavityChanged(GetCavities());
            }

            /// <summary>
            /// Looks up the material number in the "MaterialAliasFile" mapping of the paint
            /// controller.
            /// </summary>
            private string GetNamedMaterial(int material)
            {
                return _materialChange.PaintController.Mappings.Get("MaterialAliasFile", material);
            }

            /// <summary>
            /// The first add queues the controller subscription on the thread pool and returns
            /// without an initial list. Later adds instead fetch the current list for the new
            /// subscriber.
            /// </summary>
            public event Handler<IEnumerable<ICavityItem>> CavityChanged
            {
                add
                {
                    bool fetch = false; 
                    lock (_subscriptionLock)
                    {
                        if (!_isSubscribed)
                        {
                            // Set before queueing, so concurrent adds do not attach the controller
                            // handler twice; a failed attach clears it so that a later add
                            // retries.
                            _isSubscribed = true;
                            ThreadPool.QueueUserWorkItem(delegate
                            {
                                try
                                {
                                    _materialChange.PaintController.RobApi2Connection.Paint.Cavity.AddHandlerToChangedEvent(CavityStateChanged);
                                }
                                catch (Exception ex)
                                {
                                    _isSubscribed = false;
                                    Log.Exception(ex);
                                }
                            });
                        }
                        else
                        {
                            fetch = true;
                        }
                    }

                    // Added outside the lock, after the subscription decision, so a controller
                    // change that arrives in between can miss this subscriber.
                    _cavityChanged += value;

                    if (fetch)
                    {
                        // The fetch runs on a pool thread and the add waits on this event, so a
                        // caller on a thread the controller call depends on is not blocked
                        // forever.
                        var gotData = new AutoResetEvent(false);
                        IEnumerable<ICavityItem> data = null;
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            try
                            {
                                data = GetCavities();
                                gotData.Set();
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex);
                            }
                        });
                        // This waits at most 5000 ms. If GetCavities throws or is slower than
                        // that, the new subscriber is not called here; it gets the list with the
                        // next change. The handle is disposed once set; after a time-out the read
                        // may still set it.
                        if (gotData.WaitOne(5000, false))
                        {
                            gotData.Dispose();
                            value(data);
                        }
                    }
                }
                // Only removes the local handler; the controller subscription stays attached and
                // CavityStateChanged simply finds no subscribers.
                remove { _cavityChanged -= value; }
            }

            /// <summary>
            /// Copies the delegate to a local so a remove between the null check and the call
            /// cannot turn it null. The event args are ignored and the full list is read again
            /// through Cavities.
            /// </summary>
            private void CavityStateChanged(object sender, CavityChangedEventArgs args)
            {
                var cavityChanged = _cavityChanged;
                if (cavityChanged != null)
                    cavityChanged(Cavities);
            }



            #endregion ImplementMethodAndPrimitives
            #region InterfaceMembers

            /// <summary>
            /// Returns a new array on each access, so each read queries the controller again.
            /// </summary>
            IList<ICavityItem> ICavity.Cavities
            {
                get { return Cavities.ToArray(); }
            }

            /// <summary>
            /// Routes to the public event, so interface subscribers follow the same subscribe-once
            /// and fetch-on-join rules.
            /// </summary>
            event Handler<IEnumerable<ICavityItem>> ICavity.CavityChanged
            {
                add { CavityChanged += value; }
                remove { CavityChanged -= value; }
            }
            #endregion InterfaceMembers
        }
    }

    #endregion Cavity

}
