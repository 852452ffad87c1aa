/*
 * Exposes one named mechanical unit of a paint controller as properties and events for status,
 * current program, option value, error state, applicators and programs. The constructor resolves
 * the RAPID variables nProgramIndex and nOption1 and the RobotError IO signal once; any of them
 * left null makes its property fall back to a cached or default value. Program, option and error
 * events attach to their underlying variable or signal when the first handler is added and detach
 * when the last one is removed. Any handler added after the first is called at once with the
 * current value. Programs merges the ProgramIndexFile mapping with the m<number>.mod files found
 * in ProgramPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Rapid;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.IOSystem;
using DRAVEVIO.Robotics.Paint.IO.FileServices;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// Representation of a mechanical unit. A mechanical unit is a robot a process unit of a slave controller.
    /// </summary>
    public class MechanicalUnit
    {
        /// <summary>
        /// Names looked up once in Initialize, the first two in the default RAPID task and the
        /// third in the IO system.
        /// </summary>
        private const string _rapidProgramIndexName = "nProgramIndex";
        private const string _rapidOptionIndexName = "nOption1";
        private const string _ioRobotErrorName = "RobotError";
        /// <summary>
        /// Filled lazily by ProgramPath and read again whenever it is still null or empty.
        /// </summary>
        private string _programPath;
        private Controller _paintController;

        #region Events

        /// <summary>
        /// Backing delegates for the public events, whose custom accessors tie the first and last
        /// handler to the underlying subscription.
        /// </summary>
        private event Handler<MechanicalUnit, Status> _statusChanged;
        private event Handler<MechanicalUnit, Program> _programChanged;
        private event Handler<MechanicalUnit, int> _optionChanged;
        private event Handler<MechanicalUnit, bool> _errorChanged;

        #endregion


        #region Fields
        /// <summary>
        /// Seeded by Applicators with a single "A1" applicator when empty; the list itself also
        /// serves as the lock object.
        /// </summary>
        private List<Applicator> _lstApplicators = new List<Applicator>();
        /// <summary>
        /// Written only by RobotStateChanged, so it keeps the enum default until the first robot
        /// state event arrives.
        /// </summary>
        private Status _status;
        private Program _program;
        private Applicator _activeApplicator;
        private Variable _rapidProgramIndex;
        private Variable _rapidOptionIndex;
        private IOSignal _ioError;
        /// <summary>
        /// Stays -1 until a value has been parsed; Option returns the last parsed value when the
        /// variable is missing or unreadable.
        /// </summary>
        private int _option = -1;
        /// <summary>
        /// Set under _subscriptionLock by the StatusChanged add accessor and reset by the worker if
        /// attaching fails, so a later add tries again.
        /// </summary>
        private bool _isSubscribed = false;
        private object _subscriptionLock = new object();

        #endregion


        internal MechanicalUnit(Controller paintController, string name)
        {
            _paintController = paintController;
            Name = name;
            Initialize();
        }

        /// <summary>
        /// Initializes the mechanical unit object.
        /// </summary>
        private void Initialize()
        {
            // Every failure is logged rather than thrown. Anything not resolved stays null, and
            // the properties that depend on it fall back to defaults.
            try
            {
                if (_paintController != null &&
                    _paintController.RobotController != null &&
                    _paintController.RobotController.Rapid != null)
                {
                    // If either GetVariable call throws, the outer catch also skips the signal
                    // lookup, leaving _ioError null.
                    if (_paintController.RobotController.Rapid.DefaultTask != null)
                    {
                        _rapidProgramIndex = _paintController.RobotController.Rapid.DefaultTask.GetVariable(_rapidProgramIndexName);
                        _rapidOptionIndex = _paintController.RobotController.Rapid.DefaultTask.GetVariable(_rapidOptionIndexName);
                    }

                    // A failing signal lookup is logged on its own, leaving _ioError null so that
                    // Error reads false.
                    try
                    {
                        _ioError = _paintController.RobotController.IOSystem.GetSignal(_ioRobotErrorName);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
            }
            catch (Exception ex)
            { Log.Exception(ex); }
        }

        #region StatusChanged

        /// <summary>
        /// Is raised whenever the mechanical unit status has changed. 
        /// </summary>
        public event Handler<MechanicalUnit, Status> StatusChanged
        {
            add
            {
                // The first add queues the RobotState subscription on the thread pool, so it
                // returns without waiting, and its handler is not called now because the first
                // state event will deliver a status.
                bool hasBeenSubscribed=false;
                lock (_subscriptionLock)
                {
                    if (false == _isSubscribed)
                    {
                        _isSubscribed = true;
                        ThreadPool.QueueUserWorkItem(d =>
                            {
                                try
                                {
                                    PaintController.RobApi2Connection.Paint.RobotState.AddHandlerToChangedEvent(RobotStateChanged);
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
                        // Every later add is called with the current _status on the caller's
                        // thread, outside the lock.
                        hasBeenSubscribed = true;
                    }
                }
                _statusChanged += value;
                //If the event was already subscribed when this function was entered we invoke the callback with the current status, else we avoid it as it will be triggered on update
                if (hasBeenSubscribed)
                {
                    value(this, _status);
                }
            }
            remove
            {
                // Removal only detaches the handler, while the RobotState subscription and
                // _isSubscribed stay in place.
                _statusChanged -= value;
            }
        }

        /// <summary>
        /// Copies each listed RobotstateState onto the Status of the same name. A state not listed
        /// leaves _status unchanged, but the event is still raised with the old value.
        /// </summary>
        private void RobotStateChanged(object sender, DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint.RobotStateChangedEventArgs args)
        {
            Log.Msg(Log.Severity.Debug, GetType().ToString() + String.Format(", OnRobotStateChanged: State = {0}.", args.State.ToString()));
            switch (args.State)
            {
                case RobotstateState.Unknown:
                    _status = Status.Unknown;
                    break;
                case RobotstateState.Initializing:
                    _status = Status.Initializing;
                    break;
                case RobotstateState.SystemFailure:
                    _status = Status.SystemFailure;
                    break;
                case RobotstateState.Disabled:
                    _status = Status.Disabled;
                    break;
                case RobotstateState.Stopped:
                    _status = Status.Stopped;
                    break;
                case RobotstateState.StoppedInJob:
                    _status = Status.StoppedInJob;
                    break;
                case RobotstateState.ExecutingIdle:
                    _status = Status.ExecutingIdle;
                    break;
                case RobotstateState.ExecutingJob:
                    _status = Status.ExecutingJob;
                    break;
            }
            if (_statusChanged != null)
            {
                _statusChanged(this, Status);
            }
        }

        /// <summary>
        /// The mechanical unit status.
        /// </summary>
        public Status Status
        {
            get { return _status;}
        }

        #endregion


        #region ProgramChanged

        /// <summary>
        /// Is raised whenever the current program has changed.
        /// </summary>
        public event Handler<MechanicalUnit, Program> ProgramChanged
        {
            add
            {
                // The first handler hooks the variable's ValueChanged. Later handlers are called
                // at once with Program, which re-reads the variable.
                if (_programChanged == null)
                {
                    _programChanged += value;
                    if (_rapidProgramIndex != null)
                    {
                        _rapidProgramIndex.ValueChanged += new Handler<Variable, string>(m_rapidProgramIndex_ValueChanged);
                    }
                }
                else
                {
                    _programChanged += value;
                    value(this, Program);
                }
            }
            remove
            {
                // Taken before removal, so the variable is unhooked only when this call removed
                // the single remaining handler; removing a handler that was never added leaves the
                // list non-null and keeps the hook.
                bool lastHandler = _programChanged != null && _programChanged.GetInvocationList().Length == 1;
                _programChanged -= value;
                if (_programChanged == null)
                {
                    if (lastHandler && (_rapidProgramIndex != null))
                    {
                        // A new delegate for the same method and target compares equal, so this
                        // removes the one added earlier.
                        _rapidProgramIndex.ValueChanged -= new Handler<Variable, string>(m_rapidProgramIndex_ValueChanged);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty value keeps the previous _program but still raises the event. Index 0
        /// gives a null program through GetProgram. A parse failure is logged and the event is not
        /// raised.
        /// </summary>
        private void m_rapidProgramIndex_ValueChanged(Variable sender, string value)
        {
            try
            {
                if ((value != null) && (value.Length > 0))
                {
                    _program = GetProgram(int.Parse(value));
                }
                if (_programChanged != null)
                {
                    _programChanged(this, _program);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// The current program.
        /// </summary>
        public Program Program
        {
            // Re-reads the RAPID variable on each call, e.g. "5" gives GetProgram(5). If the
            // variable is missing or its value fails to parse, the last cached _program is
            // returned.
            get
            {
                try
                {
                    if (_rapidProgramIndex != null)
                    {
                        _program  = GetProgram(int.Parse(_rapidProgramIndex.Value));
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return _program;
            }
        }

        #endregion


        #region OptionChanged

        /// <summary>
        /// Is raised whenever the option value has changed
        /// </summary>
        public event Handler<MechanicalUnit, int> OptionChanged
        {
            add
            {
                // Follows the same rules as ProgramChanged, except that later handlers receive
                // Option.
                if (_optionChanged == null)
                {
                    _optionChanged += value;
                    if (_rapidOptionIndex != null)
                    {
                        _rapidOptionIndex.ValueChanged += new Handler<Variable, string>(m_rapidOptionIndex_ValueChanged);
                    }
                }
                else
                {
                    _optionChanged += value;
                    value(this, Option);
                }
            }
            remove
            {
                // Computed before removal so that only emptying the list unhooks the variable.
                bool lastHandler = _optionChanged != null && _optionChanged.GetInvocationList().Length == 1;
                _optionChanged -= value;
                if (_optionChanged == null)
                {
                    if (lastHandler && (_rapidOptionIndex != null))
                    {
                        _rapidOptionIndex.ValueChanged -= new Handler<Variable, string>(m_rapidOptionIndex_ValueChanged);
                    }
                }
            }
        }

        /// <summary>
        /// An empty value raises the event with the last parsed _option. A parse failure is logged
        /// and nothing is raised.
        /// </summary>
        void m_rapidOptionIndex_ValueChanged(Variable sender, string value)
        {
            try
            {
                if ((value != null) && (value.Length > 0))
                {
                    _option = int.Parse(value);

                }
                if (_optionChanged != null)
                {
                    _optionChanged(this, _option);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The option value.
        /// </summary>
        public int Option
        {
            get
            {
                try
                {
                    if (_rapidOptionIndex != null)
                    {
                        // For example, a value of "2" sets and returns 2. A missing variable or a
                        // parse failure returns the previous value, which starts at -1.
                        _option = int.Parse(_rapidOptionIndex.Value);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return _option;
            }
        }

        #endregion

        #region ErrorChanged

        /// <summary>
        /// Is raised whenever there is a change in error state
        /// </summary>
        public event Handler<MechanicalUnit, bool> ErrorChanged
        {
            add
            {
                if (_errorChanged == null)
                {
                    // The signal's double value is ignored by the handler, which passes Error
                    // re-read as a bool.
                    _errorChanged += value;
                    if (_ioError != null)
                    {
                        _ioError.ValueChanged += new Handler<IOSignal, double>(m_ioError_ValueChanged);
                    }
                }
                else
                {
                    _errorChanged += value;
                    value(this, Error);
                }
            }
            remove
            {
                // Taken before removal, as in ProgramChanged, so the signal is unhooked only by
                // the last removal.
                bool lastHandler = _errorChanged != null && _errorChanged.GetInvocationList().Length == 1;
                _errorChanged -= value;
                if (_errorChanged == null)
                {
                    if (lastHandler && (_ioError != null))
                    {
                        _ioError.ValueChanged -= new Handler<IOSignal, double>(m_ioError_ValueChanged);
                    }
                }
            }
        }

        void m_ioError_ValueChanged(IOSignal sender, double value)
        {
            if (_errorChanged != null)
            {
                _errorChanged(this, Error);
            }
        }

        /// <summary>
        /// The error state
        /// </summary>
        public bool Error
        {
            get		
			{
                // Any nonzero signal value counts as an error, for example 0.5, and an unresolved
                // signal reads false.
                return (_ioError == null) ? false : (_ioError.Value != 0.0);
			}

            set
            {
                // Writes 1 for true and 0 for false.
                _ioError.Value = (value == true) ? 1 : 0;
            }
        }

        #endregion


        /// <summary>
        /// Gets and sets the active applicator.
        /// </summary>
        public Applicator ActiveApplicator
        {
            get
            {
                // Applicators always holds at least one item, so the first read selects its first
                // entry, "A1" unless more were added.
                if ((_activeApplicator == null) && (Applicators != null) && (Applicators.Count > 0))
                {
                    _activeApplicator = Applicators[0];
                }
                return _activeApplicator;
            }
            set
            {
                // Accepts only an applicator already in the list, found by IndexOf using Equals;
                // anything else throws InvalidOperationException.
                if (Applicators.IndexOf(value) != -1)
                {
                    _activeApplicator = value;
                }
                else
                {
                    throw new System.InvalidOperationException(value.ToString() + " not found in Applicators!");
                }
            }
        }

        /// <summary>
        /// Gets the applicators belonging to this mechanical unit.
        /// </summary>
        public IList<Applicator> Applicators
        {
            get 
            {
                // The lock guards the seeding step. The read-only wrapper still reflects later
                // changes to the underlying list.
                lock (_lstApplicators)
                {
                    if (_lstApplicators.Count == 0)
                    {
                        _lstApplicators.Add(new Applicator(this, "A1"));
                    }
                    return _lstApplicators.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// The paint controller object.
        /// </summary>
        internal Controller PaintController
        {
            get { return _paintController;}
        }


        #region Programs

        /// <summary>
        /// Deletes the program file and clears its alias.
        /// </summary>
        public void DeleteProgram(Program program)
        {
            try
            {
                // A null program is ignored. The file is deleted before the alias is cleared, so
                // if the deletion throws, the alias stays; every error is only logged.
                if (program == null)
                {
                    return;
                }
                _paintController.RobotController.FileServices.DeleteFile(program.Path);
                PaintController.Mappings.Set("ProgramAliasFile", program.Index, string.Empty);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public Program GetProgram(int index)
        {
            try
            {
                // Index 0 means no program and gives null.
                if (index == 0)
                {
                    return null;
                }
                string path = string.Empty;
                Mapping map = PaintController.Mappings.Get("ProgramIndexFile");
                if (map != null)
                {
                    // Only the text before the first comma is the path, as in Programs.
                    path = map.Get(index).Split(new char[] { ',' })[0];
                }
                // With no mapped path, the name is built from the index, e.g. 7 gives "M7". Any
                // exception, such as a failing mapping lookup, is logged and null is returned.
                if (path.Length == 0)
                {
                    path = "M" + index.ToString();
                }
                return new Program(PaintController.Mappings, index, path);
            }
            catch (Exception ex)
            { Log.Exception(ex); }
            return null;
        }

        /// <summary>
        /// Gets the programs belonging to this mechanical unit.
        /// </summary>
        public IList<Program> Programs
        {
            get 
            { 
                List<Program> lstProgram = new List<Program>();

                // Errors are logged and whatever has been collected so far is still returned,
                // sorted only if the whole scan completed.
                try
                {
                    Mapping pAlias = PaintController.Mappings.Get("ProgramAliasFile");
                    //Lets start by readin into the mapping, since a user can have moved (renamed in a mapping sense) a program, but not renamed it.
                    Mapping map = PaintController.Mappings.Get("ProgramIndexFile");
                    if (map != null)
                    {
                        foreach (KeyValuePair<int, string> pair in map)
                        {
                            // Mapping entries come first, so a mapped index keeps its mapped path
                            // even when a matching file exists.
                            lstProgram.Add(new Program(PaintController.Mappings, pair.Key, pair.Value.Split(new char[] { ',' })[0]));
                        }
                    }

                    IEnumerable<FileInfo> aryFiles = _paintController.RobotController.FileServices.GetFiles(ProgramPath, null);
                    foreach (FileInfo fi in aryFiles)
                    {
                        if (fi != null)
                        {
                            // The name is lower-cased before matching, e.g. "M12.MOD" becomes
                            // "m12.mod" and gives index 12. Names such as "m12a.mod" do not match.
                            System.Text.RegularExpressions.Match mProgram = System.Text.RegularExpressions.Regex.Match(fi.Name.ToLower(), @"(?-i)^m(?<Index>\d+)\.mod$");
                            if (mProgram.Success)
                            {
                                int index = int.Parse(mProgram.Groups["Index"].Value);
                                // A file is added only when no program with its index is already
                                // listed, which avoids duplicate indices.
                                bool alreadyListed = false;
                                foreach (Program p in lstProgram)
                                {
                                    if (p.Index == index)
                                    {
                                        alreadyListed = true;
                                        break;
                                    }
                                }
                                if (alreadyListed == false)
                                {
                                    lstProgram.Add(new Program(PaintController.Mappings, index, fi.FullPath));
                                }
                            }
                        }
                    }
                    // Sorts by Index through Program's IComparable implementation.
                    lstProgram.Sort();

                    
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return lstProgram.AsReadOnly();
            }
        }

        #endregion


        /// <summary>
        /// Gets the program path from PROC:PW_SERVICES_CONFIG:'ProgramDirectory'
        /// </summary>
        public string ProgramPath
        {
            get
            {
                if (string.IsNullOrEmpty(_programPath))
                {
                    // The configured directory is translated by the robot controller and then
                    // cached for later calls.
                    _programPath = _paintController.RobotController.TranslatePath(_paintController.Configuration.GetPaintConfiguration("ProgramDirectory"));
                }
                return _programPath;
            }
        }

        /// <summary>
        /// The mechanical unit name
        /// </summary>
        public string Name
        {
            get;
            // Assigned only in the constructor.
            private set;
        }

        /// <summary>
        /// The name of the mechanical unit
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
