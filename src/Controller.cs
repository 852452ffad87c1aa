/*
 * Wraps one IRC5 robot controller for paint use. The constructor opens a RobApi2 connection with
 * the current user's credentials, builds the paint command protocol on that connection and reads
 * the paint configuration. The job queue, RCC, mastership, upgrade and mappings objects are built
 * lazily on first access and are handed this instance. Material changers, mechanical units and
 * conveyors are also created on demand, each list under its own lock, and one entry of each list
 * is tracked as active. Paint commands such as motors on/off and error reset go through the
 * command protocol and succeed only on an Ok result. ExecutionState combines the controller state
 * and the active unit's status into one value, and ExecutionStateChanged subscribers are notified
 * from both sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// The fixed GUID gives the class a stable identity for COM interop.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("1887ADDC-9F45-4612-8FF5-60CAD4E04189")]
    public class Controller
    {
        /// <summary>
        /// Static, so one logger instance is shared by every Controller, and each constructor call
        /// registers that same instance with RobApi2.Logger.
        /// </summary>
        private static RobApi2Logger _logger = new RobApi2Logger();

        /// <summary>
        /// Assigned as the last step of the constructor, so it stays null if any earlier step
        /// threw; ExecutionState and the event accessors check for that.
        /// </summary>
        private DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller _robotController;
        /// <summary>
        /// Lazy with isThreadSafe true: each factory runs at most once even when several threads
        /// read the matching property at the same time, and every caller gets the same instance.
        /// </summary>
        private Lazy<Mappings> _mappings;
        private Lazy<JobQueue.JobQueueRw6> _jobQueue;
        private Lazy<Rcc.RccRw6> _rcc;
        private Lazy<Mastership.MastershipRw6> _mastership;
        private Lazy<Upgrade> _upgrade;
        private PaintConfiguration _configuration;
        /// <summary>
        /// Active selections stay null until the matching Active getter picks the first list entry
        /// or a setter assigns an entry from the list.
        /// </summary>
        private Conveyor _activeConveyor;
        private MaterialChange _activeMaterialChange;
        private MechanicalUnit _activeMechanicalUnit;
        private Internal.PaintCommandProtocol _pcp;
        private RobApi2.RobApi2Connection _robApi2Connection;
        /// <summary>
        /// An empty value means not yet resolved; SystemPath and HomePath fill these on first use.
        /// </summary>
        private string _systemPath = string.Empty;
        private string _homePath = string.Empty;
        /// <summary>
        /// These are the backing lists for the public read-only views, and each list is also its
        /// own lock object while it is being filled.
        /// </summary>
        private List<MaterialChange> _lstMaterialChangers = new List<MaterialChange>();
        private List<MechanicalUnit> _lstMechanicalUnits = new List<MechanicalUnit>();
        private List<Conveyor> _lstConveyors = new List<Conveyor>();

        /// <summary>
        /// Backing delegate for ExecutionStateChanged; the custom accessors hook the controller and
        /// unit events only while this has subscribers.
        /// </summary>
        private event Handler<Controller, ExecutionState> _executionStateChanged;

        internal Internal.PaintCommandProtocol PCP
        {
            get { return _pcp; }
        }

        internal RobApi2.RobApi2Connection RobApi2Connection
        {
            get { return _robApi2Connection; }
        }

        internal Controller(DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller controller)
        {
            try
            {
                // The credentials are those of whoever is logged in at construction time; later
                // user changes are applied through impersonation in the handler below, without
                // reconnecting.
                _robApi2Connection = new RobApi2.RobApi2Connection(controller.Host, controller.UAS.CurrentUser.Name, controller.UAS.CurrentUser.Password);
                controller.UAS.UserChanged += (DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller ctrl, UAS.User user) =>
                {
                    // A null sender or the None user means nobody is logged in, so the connection
                    // keeps its current identity.
                    if (ctrl == null || user.Name.Equals(UAS.User.None.Name, StringComparison.InvariantCulture))
                    {
                        return;
                    }
                    _robApi2Connection.SetImpersonateUid(ctrl.RCP.CID, user.Name, user.Password);
                };
                RobApi2.Logger.AddLogger(_logger);
                // The protocol is handed this same connection object, so commands sent through PCP
                // go over it.
                _pcp = new Internal.PaintCommandProtocol(_robApi2Connection);

                // The factory runs only when JobQueue is first read, not here; it receives this
                // Controller.
                _jobQueue = new Lazy<JobQueue.JobQueueRw6>(() =>
                {
                    Log.Msg(Log.Severity.Info, "->creating JobQueueRw6");
                    JobQueue.JobQueueRw6 jobQueue = new JobQueue.JobQueueRw6(this);
                    Log.Msg(Log.Severity.Info, "<-creating JobQueueRw6");
                    return jobQueue;
                }, true);

                _rcc = new Lazy<Rcc.RccRw6>(() =>
                {
                    Log.Msg(Log.Severity.Info, "->creating RccRw6");
                    Rcc.RccRw6 rcc = new Rcc.RccRw6(this);
                    Log.Msg(Log.Severity.Info, "<-creating RccRw6");
                    return rcc;
                }, true);

                _mastership = new Lazy<Mastership.MastershipRw6>(() =>
                {
                    Log.Msg(Log.Severity.Info, "->creating MastershipRw6");
                    Mastership.MastershipRw6 mastership = new Mastership.MastershipRw6(this);
                    Log.Msg(Log.Severity.Info, "<-creating MastershipRw6");
                    return mastership;
                }, true);

                _upgrade = new Lazy<Upgrade>(() =>
                {
                    Log.Msg(Log.Severity.Info, "->creating Upgrade");
                    Upgrade upgrade = new Upgrade(this);
                    Log.Msg(Log.Severity.Info, "<-creating Upgrade");
                    return upgrade;
                }, true);

                Log.Msg(Log.Severity.Info, "->creating PaintConfiguration");
                // Unlike the lazy members, the paint configuration is read eagerly, so a failure
                // here is caught below and leaves _mappings and _robotController unset.
                _configuration = new PaintConfiguration(controller.Configuration);
                Log.Msg(Log.Severity.Info, "<-creating PaintConfiguration");

                _mappings = new Lazy<Mappings>(() =>
                {
                    Log.Msg(Log.Severity.Info, "->creating _mappings");
                    Mappings mappings = new Mappings(this);
                    Log.Msg(Log.Severity.Info, "<-creating _mappings");
                    return mappings;
                }, true);

                _robotController = controller;
            }
            catch (Exception ext)
            {
                // Construction errors are logged rather than rethrown, so the caller still gets an
                // instance, but some of its fields may be null.
                Log.Exception(ext);
            }
        }

        public DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller RobotController
        {
            get { return _robotController; }
        }

        internal Mappings Mappings
        {
            get { return _mappings.Value; }
        }

        internal string SystemPath
        {
            get
            {
                // The path is translated once and cached; an empty translation is retried on the
                // next read.
                if (string.IsNullOrEmpty(_systemPath))
                {
                    _systemPath = RobotController.TranslatePath("%SYSTEM%/");
                }
                return _systemPath;
            }
        }

        internal string HomePath
        {
            get
            {
                if (string.IsNullOrEmpty(_homePath))
                {
                    _homePath = RobotController.TranslatePath("%HOME%/");
                }
                return _homePath;
            }
        }

        public JobQueue.IJobQueue JobQueue
        {
            get { return _jobQueue.Value; }
        }

        public Rcc.IRcc Rcc
        {
            get { return _rcc.Value; }
        }

        public Mastership.IMastership Mastership
        {
            get { return _mastership.Value; }
        }

        public Upgrade Upgrade
        {
            get { return _upgrade.Value; }
        }

        public MaterialChange ActiveMaterialChange
        {
            get
            {
                // Picks the first material changer the first time; MaterialChangers never returns
                // an empty list, so after the first read this is non-null.
                if (_activeMaterialChange == null && MaterialChangers != null && MaterialChangers.Count > 0)
                {
                    _activeMaterialChange = MaterialChangers.FirstOrDefault();
                }
                return _activeMaterialChange;
            }
            set
            {
                // Membership is checked with IndexOf, which uses the item's Equals; a value not in
                // the list throws InvalidOperationException and leaves the active changer
                // unchanged.
                if (MaterialChangers.IndexOf(value) != -1)
                {
                    _activeMaterialChange = value;
                    return;
                }
                throw new InvalidOperationException(value.ToString() + " not found in MaterialChangers!");
            }
        }

        public IList<MaterialChange> MaterialChangers
        {
            get
            {
                // The lock keeps two threads from both seeing an empty list and adding the default
                // twice.
                lock (_lstMaterialChangers)
                {
                    if (_lstMaterialChangers.Count == 0)
                    {
                        // When the list is empty, a single default changer is created with
                        // "mcdata" and "A1"; this is the only place in the class that adds to the
                        // list.
                        _lstMaterialChangers.Add(new MaterialChange(this, "mcdata", "A1"));
                    }
                    // AsReadOnly returns a wrapper over the live list, so callers cannot add or
                    // remove items.
                    return _lstMaterialChangers.AsReadOnly();
                }
            }
        }

        public MechanicalUnit ActiveMechanicalUnit
        {
            get
            {
                // MechanicalUnits always holds at least one unit, so FirstOrDefault yields that
                // default unit.
                if (_activeMechanicalUnit == null && MechanicalUnits != null)
                {
                    _activeMechanicalUnit = MechanicalUnits.FirstOrDefault();
                }
                return _activeMechanicalUnit;
            }
            set
            {
                if (MechanicalUnits.IndexOf(value) != -1)
                {
                    _activeMechanicalUnit = value;
                    return;
                }
                throw new InvalidOperationException(value.ToString() + " not found in MechanicalUnits!");
            }
        }

        public IList<MechanicalUnit> MechanicalUnits
        {
            get
            {
                lock (_lstMechanicalUnits)
                {
                    if (_lstMechanicalUnits.Count == 0)
                    {
                        // The default unit is named after the RAPID default task, which means
                        // RobotController must already be set when this runs.
                        _lstMechanicalUnits.Add(new MechanicalUnit(this, RobotController.Rapid.DefaultTask.Name));
                    }
                    return _lstMechanicalUnits.AsReadOnly();
                }
            }
        }

        public event Handler<Controller, ExecutionState> ExecutionStateChanged
        {
            add
            {
                // Only the first subscriber triggers hooking the controller's StateChanged and the
                // active unit's StatusChanged; later subscribers are instead called at once with
                // the current state, so the first subscriber gets no such initial call.
                _executionStateChanged += value;
                if (_executionStateChanged.GetInvocationList().Length == 1)
                {
                    if (_robotController != null)
                    {
                        _robotController.StateChanged += _robotController_StateChanged;
                    }
                    // Status changes are followed on the unit that is active at this moment;
                    // choosing another unit later does not move this subscription.
                    if (ActiveMechanicalUnit != null)
                    {
                        ActiveMechanicalUnit.StatusChanged += ActiveMechanicalUnit_StatusChanged;
                    }
                }
                else
                {
                    // Example: with handlers A then B, A triggers the hook-up, and B is invoked
                    // once right away with the current ExecutionState.
                    value(this, this.ExecutionState);
                }
            }
            remove
            {
                _executionStateChanged -= value;
                // After the last handler is removed, the delegate becomes null and both sources
                // are unhooked, so they no longer call back into this instance.
                if (_executionStateChanged == null || _executionStateChanged.GetInvocationList().Length < 1)
                {
                    if (_robotController != null)
                    {
                        _robotController.StateChanged -= _robotController_StateChanged;
                    }
                    if (ActiveMechanicalUnit != null)
                    {
                        ActiveMechanicalUnit.StatusChanged -= ActiveMechanicalUnit_StatusChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Both sources send one notification carrying a freshly computed ExecutionState rather
        /// than the raw sender value; handler exceptions are logged and do not reach the raising
        /// event.
        /// </summary>
        private void ActiveMechanicalUnit_StatusChanged(MechanicalUnit sender, Status value)
        {
            try
            {
                if (_executionStateChanged != null)
                {
                    _executionStateChanged(this, this.ExecutionState);
                }
            }
            catch (Exception ext)
            {
                Log.Exception(ext);
            }
        }

        private void _robotController_StateChanged(DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller sender, ControllerState value)
        {
            try
            {
                if (_executionStateChanged != null)
                {
                    _executionStateChanged(this, this.ExecutionState);
                }
            }
            catch (Exception ext)
            {
                Log.Exception(ext);
            }
        }

        /// <summary>
        /// Controller states that stop the robot take precedence; the active unit's status is
        /// consulted only in MotorsOff or MotorsOn. Example: MotorsOn with unit status StoppedInJob
        /// gives StoppedInJob, while GuardStop gives GuardStop whatever the unit reports.
        /// </summary>
        public ExecutionState ExecutionState
        {
            get
            {
                // This is null when the constructor failed before it assigned the controller.
                if (_robotController == null)
                {
                    return ExecutionState.Unknown;
                }
                switch (_robotController.State)
                {
                    case ControllerState.Init:
                        return ExecutionState.Init;
                    case ControllerState.SystemFailure:
                        return ExecutionState.SysFail;
                    case ControllerState.EmergencyStop:
                        return ExecutionState.EmergencyStop;
                    case ControllerState.EmergencyStopReset:
                        return ExecutionState.EmergencyStopNotAcknowledged;
                    case ControllerState.GuardStop:
                        return ExecutionState.GuardStop;
                    case ControllerState.MotorsOff:
                    case ControllerState.MotorsOn:
                        if (ActiveMechanicalUnit == null)
                        {
                            return ExecutionState.Unknown;
                        }
                        switch (ActiveMechanicalUnit.Status)
                        {
                            case Status.Initializing:
                                return ExecutionState.Init;
                            case Status.SystemFailure:
                                return ExecutionState.SysFail;
                            case Status.Stopped:
                                return ExecutionState.Stopped;
                            case Status.ExecutingIdle:
                                return ExecutionState.ExecutingIdle;
                            case Status.StoppedInJob:
                                return ExecutionState.StoppedInJob;
                            case Status.ExecutingJob:
                                return ExecutionState.ExecutingJob;
                            // Any unit status or controller state not listed here maps to Unknown.
                            default:
                                return ExecutionState.Unknown;
                        }
                    default:
                        return ExecutionState.Unknown;
                }
            }
        }

        /// <summary>
        /// Unlike ProgramLoadAndExecute, ErrorReset, MotorsOn and MotorsOff do not catch exceptions
        /// from the command call, so those reach the caller.
        /// </summary>
        public bool ErrorReset()
        {
            // Only Ok means success; anything else is logged as a warning and reported as
            // false.
            if (PCP.ExecuteCommand(RobApi2.Paint.CommandId.ControllerResetError, null).Result == RobApi2.Paint.CommandResultCode.Ok)
            {
                return true;
            }
            Log.Msg(Log.Severity.Warning, this.GetType().ToString() + "::ErrorReset()::Failed!");
            return false;
        }

        public bool MotorsOn()
        {
            if (PCP.ExecuteCommand(RobApi2.Paint.CommandId.SystemMotorsOn, null).Result == RobApi2.Paint.CommandResultCode.Ok)
            {
                return true;
            }
            Log.Msg(Log.Severity.Warning, this.GetType().ToString() + "::MotorsOn()::Failed!");
            return false;
        }

        public bool MotorsOff()
        {
            if (PCP.ExecuteCommand(RobApi2.Paint.CommandId.SystemMotorsOff, null).Result == RobApi2.Paint.CommandResultCode.Ok)
            {
                return true;
            }
            Log.Msg(Log.Severity.Warning, this.GetType().ToString() + "::MotorsOff()::Failed!");
            return false;
        }

        public bool ProgramLoadAndExecute(int program)
        {
            try
            {
                // The program number comes first in the argument array, followed by a fixed 0;
                // exceptions from building or sending the command are logged and reported as
                // false.
                object[] args = new object[] { program, 0 };
                if (PCP.ExecuteCommand(RobApi2.Paint.CommandId.ExecuteProgram, args).Result == RobApi2.Paint.CommandResultCode.Ok)
                {
                    return true;
                }
                Log.Msg(Log.Severity.Warning, this.GetType().ToString() + "::ProgramLoadAndExecute()::Failed!");
            }
            catch (Exception ext)
            {
                Log.Exception(ext);
            }
            return false;
        }

        public Conveyor ActiveConveyor
        {
            get
            {
                // Conveyors can be empty when the CONVEYOR type has no attributes, so this can
                // stay null, and the getter then rereads Conveyors on each call.
                if (_activeConveyor == null && Conveyors != null && Conveyors.Count > 0)
                {
                    _activeConveyor = Conveyors[0];
                }
                return _activeConveyor;
            }
            set
            {
                // Same membership rule as the other Active setters; the message uses
                // Conveyor.ToString, which returns the conveyor's name.
                if (Conveyors.IndexOf(value) != -1)
                {
                    _activeConveyor = value;
                    return;
                }
                throw new InvalidOperationException(value.ToString() + " not found in Conveyors!");
            }
        }

        public IList<Conveyor> Conveyors
        {
            get
            {
                lock (_lstConveyors)
                {
                    // The list is built once from the PROC domain's CONVEYOR type, one Conveyor
                    // per attribute; if that yields none, the lookup is repeated on the next read.
                    if (_lstConveyors.Count == 0)
                    {
                        Configuration.Domain domain = RobotController.Configuration.GetDomain("PROC");
                        if (domain == null)
                        {
                            // A missing domain or type throws out of this getter, and so out of
                            // ActiveConveyor too; the lock is released as the exception leaves.
                            throw new Exception("Domain 'PROC' not found!");
                        }
                        Configuration.Type type = domain.GetType("CONVEYOR");
                        if (type == null)
                        {
                            throw new Exception("Domain Type 'CONVEYOR' not found!");
                        }
                        foreach (Configuration.Attribute attribute in type.Attributes)
                        {
                            // Each conveyor shares the PIB singleton and keeps the domain, its own
                            // attribute and the type for its later sensor and signal lookups.
                            _lstConveyors.Add(new Conveyor(this, DRAVEVIO.Robotics.Paint.PIB.PIB.Instance, domain, attribute, type));
                        }
                    }
                    return _lstConveyors.AsReadOnly();
                }
            }
        }

        internal PaintConfiguration Configuration
        {
            get { return _configuration; }
        }
    }
}
