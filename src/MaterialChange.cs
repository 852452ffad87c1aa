using System;
using System.Collections.Generic;
using System.Threading;

using DRAVEVIO.Robotics.Paint.Controller.IRC5.IOSystem;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cavity;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.McEngineState;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Rapid;
using DRAVEVIO.Robotics.Paint.Logging;


namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// This class handles material changes including cavities and aex.
    /// </summary>
    public class MaterialChange
    {
        #region Constants
        /// <summary>
        /// Names of the RAPID variables and the IO signal read from the controller; renaming either
        /// side breaks the lookup silently, because failures are only logged.
        /// </summary>
        private const String _rapidMaterialIndexName = "nMaterialIndex";
        private const String _rapidPendingMaterialIndexName = "nSelMtrlIndex";
        private const String _ioMtrlSupplyErrorName = "MtrlSupplyError";
        #endregion

        #region Private fields
        private IOSignal _ioError;
        private Variable _rapidMaterialIndex;
        private Variable _rapidPendingMaterialIndex;
        private String _path = String.Empty;
        private String _name = String.Empty;
        private String _prefix = String.Empty;
        private Lazy<Aes> _aes;
        private Lazy<Cbs> _cbs;
        private Lazy<CavityRw6> _cavityRw6;
        private Lazy<McEnginestateRw6> _mcEnginestateRw6;
        private Handler<MaterialChange, Status> _statusChanged = null;
        private Handler<MaterialChange, System.Boolean> _errorChanged = null;
        private Handler<MaterialChange, Material> _materialChanged = null;
        private Handler<MaterialChange, Material> _pendingMaterialChanged = null;
        private Status _status;
        private Material _material = null;
        private Material _pendingMaterial = null;
        private Boolean _mcTaskRunning = false;
        #endregion

        #region Constructors

        /// <summary>
        /// Variables and signals are looked up eagerly and may stay null if the controller is not
        /// ready; the helper objects are created on first use.
        /// </summary>
        internal MaterialChange( Controller controller, String name, String prefix )
        {
            this._name = name;
            this._prefix = prefix;
            this.PaintController = controller;

            this.InitializeVariables();
            this.InitializeSignals();

            this._cbs = new Lazy<Cbs>( this.SetupCbs );
            this._aes = new Lazy<Aes>( this.SetupAes );
            // Only the cavity and engine-state helpers use thread-safe lazy creation; Cbs and Aes
            // use the default Lazy mode.
            this._cavityRw6 = new Lazy<CavityRw6>( this.SetupCavityRw6, true );
            this._mcEnginestateRw6 = new Lazy<McEnginestateRw6>( this.SetupMcEnginestateRw6, true );
        }
        private Cbs SetupCbs()
        {
            try
            {
                // Logging and rethrowing inside a Lazy factory means the exception is cached, so
                // every later read of Cbs throws it again.
                return new Cbs(this.PaintController);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }

        private Aes SetupAes()
        {
            try
            {
                Log.Msg(Log.Severity.DevelopmentDebug, "->creating Aes");
                Aes aAes = new Aes(this.PaintController);
                Log.Msg(Log.Severity.DevelopmentDebug, "<-creating Aes");
                return aAes;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }

        private CavityRw6 SetupCavityRw6()
        {
            try
            {
                return new CavityRw6(this);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }
        private McEnginestateRw6 SetupMcEnginestateRw6()
        {
            try
            {
                Log.Msg(Log.Severity.DevelopmentDebug, "->creating McEnginestateRw6");
                McEnginestateRw6 mcEnginestateRw6 = new McEnginestateRw6(this.PaintController);
                Log.Msg(Log.Severity.DevelopmentDebug, "<-creating McEnginestateRw6");
                return mcEnginestateRw6;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }
        private void InitializeVariables()
        {
            try
            {
                // The variables stay null when there is no RAPID default task; every reader checks
                // for null and falls back to the cached material.
                if ((this.PaintController.RobotController != null) && (this.PaintController.RobotController.Rapid != null) && (this.PaintController.RobotController.Rapid.DefaultTask != null))
                {
                    this._rapidMaterialIndex = this.PaintController.RobotController.Rapid.DefaultTask.GetVariable(_rapidMaterialIndexName);
                    this._rapidPendingMaterialIndex = this.PaintController.RobotController.Rapid.DefaultTask.GetVariable(_rapidPendingMaterialIndexName);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        private void InitializeSignals()
        {
            try
            {
                // A missing signal leaves _ioError null; Error then reads false and the error
                // event never fires.
                this._ioError = this.PaintController.RobotController.IOSystem.GetSignal(_ioMtrlSupplyErrorName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        public Cbs Cbs
        {
            get
            {
                return this._cbs.Value;
            }
        }

        public Aes Aex
        {
            get
            {
                return this._aes.Value;
            }
        }


        /// <summary>
        /// Engine states not listed leave the previous status unchanged, though the status event is
        /// still raised.
        /// </summary>
        void McEngineState_McEngineStateChanged(object sender, RobApi2.Paint.McEnginestateChangedEventArgs e)
        {
            switch (e.State)
            {
                case McEnginestateId.Idle:
                    this._status = Status.ExecutingIdle;
                    break;
                case McEnginestateId.Suspend:
                    this._status = Status.Stopped;
                    break;
                case McEnginestateId.Cancel:
                case McEnginestateId.Change:
                case McEnginestateId.Decide:
                case McEnginestateId.Param:
                case McEnginestateId.Post:
                case McEnginestateId.Prepare:
                case McEnginestateId.Sync:
                    this._status = Status.ExecutingJob;
                    break;
            }

            // Read once, so a last subscriber that leaves before the pool runs cannot null it.
            var statusChanged = this._statusChanged;
            if (statusChanged != null)
            {
                // Subscribers are notified on the thread pool so the engine-state callback is not
                // blocked by their handlers.
                ThreadPool.QueueUserWorkItem((_) => statusChanged(this, this.Status));
            }
        }
        void task_ExecutionStateChanged(Task sender, Rapid.ExecutionState value)
        {
            this.UpdateTaskStates();
        }
        private void UpdateTaskStates()
        {
            try
            {
                bool mcTaskRunning = false;
                // Task names are matched by a case-insensitive "mctask" prefix; a single task that
                // is not Stopped sets the flag and ends the scan.
                foreach (Task t in PaintController.RobotController.Rapid.Tasks)
                {
                    if (t.Name.ToLower().StartsWith("mctask"))
                    {
                        if (t.ExecutionState != Rapid.ExecutionState.Stopped)
                        {
                            mcTaskRunning = true;
                            break;
                        }
                        else
                        {
                            mcTaskRunning = false;
                        }
                    }
                }
                this._mcTaskRunning = mcTaskRunning;
                if (this._statusChanged != null)
                {
                    // Unlike the engine-state path, this notification runs synchronously on the
                    // task's event thread.
                    this._statusChanged(this, this.Status);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        internal Controller PaintController { get; private set; }

        public ICavity Cavity
        {
            get
            {
                return this._cavityRw6.Value;
            }
        }
        public IMcEnginestate McEnginestate
        {
            get
            {
                return this._mcEnginestateRw6.Value;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// List of available materials. Reads from Mapping MaterialAliasFile.
        /// </summary>
        public IList<Material> Materials
        {
            get
            {
                // A new list is built on every read, so the lock guards nothing shared; callers
                // get a fresh read-only snapshot sorted by index.
                List<Material> materials = new List<Material>();
                try
                {
                    // Get Mapping
                    Mapping map = PaintController.Mappings.Get( "MaterialAliasFile" );

                    // Make list of materials
                    lock ( materials )
                    {
                        foreach ( KeyValuePair<Int32, String> pair in map )
                        {
                            materials.Add( new Material( this.PaintController.Mappings, pair.Key ) );
                        }
                    }
                    materials.Sort();
                }
                catch ( Exception ex )
                {
                    // If the mapping cannot be read, the error is logged and an empty or partial
                    // list comes back rather than an exception.
                    Log.Exception( ex );
                }
                return materials.AsReadOnly();
            }
        }

        /// <summary>
        /// For a given index return the related material
        /// </summary>
        /// <param name="index">index of the material</param>
        /// <returns>The material</returns>
        public Material GetMaterial(Int32 index)
        {
            // Each call rebuilds the whole material list from the mapping; null means no
            // configured material has this index.
            foreach(var mat in this.Materials)
            {
                if (mat.Index == index)
                {
                    return mat;
                }
            }
            return null;
        }

        /// <summary>
        /// For a given index of material this method returns if exist the next free material index in the materials list
        /// </summary>
        /// <returns>free index in list</returns>
        public Int32 GetUnusedIndex()
        {
            try
            {
                List<Int32> indexList = new List<Int32>();
                foreach(var mat in this.Materials)
                {
                    indexList.Add(mat.Index);
                }
                Int32 index = -1;
                // Returns the lowest gap among 0..Count-1, or Count when there is none.
                for( index = 0; index < indexList.Count; index++ )
                {
                    if( !indexList.Contains( index ) )
                    {
                        return index;
                    }
                }
                return index;
            }
            catch( Exception ex )
            {
                Log.Exception( ex );
            }
            // -1 is returned only when reading the list throws.
            return -1;
        }

        /// <summary>
        /// Check if the given index of material is present in the materials list
        /// </summary>
        /// <param name="index">material index to be check</param>
        /// <returns>true if it is present, false otherwise</returns>
        public Boolean IsIndexInUse( Int32 index )
        {
            List<Int32> indexList = new List<Int32>();
            foreach ( var mat in this.Materials )
            {
                indexList.Add( mat.Index );
            }
            return indexList.Contains( index );
        }

        /// <summary>
        /// Path to the MaterialChange folder on robot.
        /// </summary>
        public String Path
        {
            get
            {
                // Computed once and then cached; the home path is not read again after it changes.
                if ( String.IsNullOrEmpty( _path ) )
                {
                    _path = PaintController.HomePath + _name + "/";
                }
                return _path;
            }
        }

        /// <summary>
        /// Returns the prefix given at construction.
        /// </summary>
        public String Prefix
        {
            get
            {
                return _prefix;
            }
        }

        /// <summary>
        /// Status of MC 
        /// </summary>
        public event Handler<MaterialChange, Status> StatusChanged
        {
            add
            {
                // The first subscriber attaches to the engine-state event and to each MC task's
                // state event; later subscribers only join the delegate.
                if (this._statusChanged == null || this._statusChanged.GetInvocationList().Length < 1)
                {
                    this._statusChanged += value;
                    this.PaintController.RobApi2Connection.Paint.McEngineState.AddHandlerToChangedEvent(this.McEngineState_McEngineStateChanged);
                    foreach (Task t in PaintController.RobotController.Rapid.Tasks)
                    {
                        if (t.Name.ToLower().StartsWith("mctask"))
                        {
                            t.ExecutionStateChanged += this.task_ExecutionStateChanged;
                        }
                    }
                }
                else
                {
                    this._statusChanged += value;
                }
                // Every subscriber after the first immediately receives the current status; the
                // first one does not.
                if (this._statusChanged.GetInvocationList().Length > 1)
                {
                    value(this, this.Status);
                }
            }
            remove
            {
                this._statusChanged -= value;
                // When the last subscriber leaves, the controller handlers are detached so that no
                // further callbacks arrive.
                if (this._statusChanged == null || this._statusChanged.GetInvocationList().Length < 1)
                {
                    this.PaintController.RobApi2Connection.Paint.McEngineState.RemoveHandlerToChangedEvent(this.McEngineState_McEngineStateChanged);
                    foreach (Task t in PaintController.RobotController.Rapid.Tasks)
                    {
                        if (t.Name.ToLower().StartsWith("mctask"))
                        {
                            t.ExecutionStateChanged -= this.task_ExecutionStateChanged;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Readonly
        /// </summary>
        public Status Status
        {
            get
            {
                return _status;
            }
        }

        /// <summary>
        /// This event is triggered when any error ocurrs booth at the Material supply or in the event module
        /// </summary>       
        public event Handler<MaterialChange, System.Boolean> ErrorChanged
        {
            add
            {
                if (this._errorChanged == null || this._errorChanged.GetInvocationList().Length < 1)
                {
                    this._errorChanged += value;
                    if (this._ioError != null)
                    {
                        // The first error subscriber hooks the supply-error signal; later ones
                        // share that single hook.
                        this._ioError.ValueChanged += new Handler<IOSignal, System.Double>(m_ioError_ValueChanged);
                    }
                }
                else
                {
                    this._errorChanged += value;
                }
                // Subscribers after the first immediately receive the current error state.
                if (this._errorChanged.GetInvocationList().Length > 1)
                {
                    value(this, this.Error);
                }
            }
            remove
            {
                this._errorChanged -= value;
                if (this._errorChanged == null || this._errorChanged.GetInvocationList().Length < 1)
                {
                    if (this._ioError != null)
                    {
                        this._ioError.ValueChanged -= new Handler<IOSignal, System.Double>(m_ioError_ValueChanged);
                    }
                }
            }
        }

        void m_ioError_ValueChanged( IOSignal sender, Double value )
        {
            if ( this._errorChanged != null )
            {
                this._errorChanged( this, this.Error );
            }
        }

        /// <summary>
        /// If a The material supply has a error or if any axis or station has a error.
        /// </summary>
        public Boolean Error
        {
            get
            {
                // Any nonzero signal value counts as an error.
                return (this._ioError != null) && (this._ioError.Value != 0);
            }
            set
            {
                // Writes 1 or 0 straight to the signal and throws if it was not found.
                this._ioError.Value = (value == true) ? 1 : 0;
            }
        }

        /// <summary>
        /// Triggered when the expected material change.
        /// </summary>
        public event Handler<MaterialChange, Material> MaterialChanged
        {
            add
            {
                if (this._materialChanged == null || this._materialChanged.GetInvocationList().Length < 1)
                {
                    this._materialChanged += value;
                    // With no material variable the handler is still kept, but nothing will raise
                    // the event.
                    if (this._rapidMaterialIndex != null)
                    {
                        this._rapidMaterialIndex.ValueChanged += new Handler<Variable, System.String>(m_rapidMaterialIndex_ValueChanged);
                    }
                }
                else
                {
                    this._materialChanged += value;
                }
                if (this._materialChanged.GetInvocationList().Length > 1)
                {
                    value(this, this.Material);
                }
            }
            remove
            {
                this._materialChanged -= value;
                if (this._materialChanged == null || this._materialChanged.GetInvocationList().Length < 1)
                {
                    if (this._rapidMaterialIndex != null)
                    {
                        this._rapidMaterialIndex.ValueChanged -= new Handler<Variable, System.String>(m_rapidMaterialIndex_ValueChanged);
                    }
                }
            }
        }
        void m_rapidMaterialIndex_ValueChanged(Variable sender, string value)
        {
            try
            {
                // An empty value keeps the previous material, yet subscribers are still notified
                // with it.
                if (value != null && value.Length > 0)
                {
                    // An index not in the mapping sets _material to null, and null is passed on.
                    _material = this.GetMaterial(Int32.Parse(value));
                }
                if (this._materialChanged != null)
                {
                    // A value that does not parse throws before this notification, so subscribers
                    // are not told.
                    this._materialChanged(this, _material);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Name of actual material. Loaded from the Mapping MaterialAliasFile using the index in the rapid variable nMaterialIndex.
        /// </summary>
        public Material Material
        {
            get
            {
                try
                {
                    if (this._rapidMaterialIndex != null)
                    {
                        // Reads the RAPID variable on every access; a parse failure is logged and
                        // the last known material is returned.
                        _material = this.GetMaterial(Int32.Parse(_rapidMaterialIndex.Value));
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return _material;
            }
        }

        /// <summary>
        /// Triggered when a new material is requested.
        /// </summary>
        public event Handler<MaterialChange, Material> PendingMaterialChanged
        {
            add
            {
                // Same subscription scheme as MaterialChanged, attached to the selected-material
                // variable.
                if (this._pendingMaterialChanged == null || this._pendingMaterialChanged.GetInvocationList().Length < 1)
                {
                    this._pendingMaterialChanged += value;
                    if (this._rapidPendingMaterialIndex != null)
                    {
                        this._rapidPendingMaterialIndex.ValueChanged += new Handler<Variable, System.String>(m_rapidPendingMaterialIndex_ValueChanged);
                    }
                }
                else
                {
                    this._pendingMaterialChanged += value;
                }
                if (this._pendingMaterialChanged.GetInvocationList().Length > 1)
                {
                    value(this, this.PendingMaterial);
                }
            }
            remove
            {
                this._pendingMaterialChanged -= value;
                if (this._pendingMaterialChanged == null || this._pendingMaterialChanged.GetInvocationList().Length < 1)
                {
                    if (this._rapidPendingMaterialIndex != null)
                    {
                        this._rapidPendingMaterialIndex.ValueChanged -= new Handler<Variable, System.String>(m_rapidPendingMaterialIndex_ValueChanged);
                    }
                }
            }
        }
        void m_rapidPendingMaterialIndex_ValueChanged( Variable sender, string value )
        {
            try
            {
                // An empty value keeps the previous pending material; an unknown index yields
                // null.
                if ( value != null && value.Length > 0 )
                {
                    _pendingMaterial = this.GetMaterial(Int32.Parse(value));
                }
                if ( this._pendingMaterialChanged != null )
                {
                    this._pendingMaterialChanged( this, _pendingMaterial );
                }
            }
            catch ( Exception ex )
            {
                Log.Exception( ex );
            }
        }

        /// <summary>
        /// Name material pending to be loaded. 
        /// Loaded from the RAPID variable nSelMtrlIndex and the Mapping MaterialAliasFile.
        /// </summary>
        public Material PendingMaterial
        {
            get
            {
                try
                {
                    if (this._rapidPendingMaterialIndex != null)
                    {
                        // A failed read or parse returns the last cached pending material.
                        _pendingMaterial = this.GetMaterial(Int32.Parse(_rapidPendingMaterialIndex.Value));
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return _pendingMaterial;
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Load the material and open all cavities.
        /// This function will load the material with default behaviour.
        /// If the material is allready loaded it will not load the material again
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Boolean LoadMaterial(Int32 index)
        {
            return this.LoadMaterial(index, false, 0);
        }

        /// <summary>
        /// Load the material and open all cavities.
        /// </summary>
        /// <param name="index">The index of the material to load.</param>
        /// <param name="force">
        /// True forces switching to the new colour regardless of whether the current colour matches 
        /// the requested colour or not. 
        /// False performs the check.
        /// </param>
        /// <param name="cavity">The Cavity to load the colour in redundant cavity systems.</param>
        /// <returns>
        /// - If the command is successful the return value is true.
        /// - If the communcation with the RCP service fails or the command itself fails the return value
        /// is false.
        /// </returns>
        public Boolean LoadMaterial(Int32 index, Boolean force, int cavity)
        {
            try
            {
                // The command takes force as an integer flag, 1 or 0.
                Int32 ifForce = 0;
                if ( force )
                {
                    ifForce = 1;
                }
                // The argument order index, force, cavity is fixed by the MaterialLoad command.
                Object[] parameters = new Object[] { index, ifForce, cavity };
                // Only Ok counts as success; any other code is logged and turned into
                // false.
                if ( this.PaintController.PCP.ExecuteCommand( CommandId.MaterialLoad, parameters ).Result == CommandResultCode.Ok )
                {
                    return true;
                }
                else
                {
                    Log.Msg(Log.Severity.Error, this.GetType().ToString() + "::LoadMaterial()::Failed!");
                }
            }
            catch ( Exception ex )
            {
                Log.Exception( ex );
            }
            return false;
        }

        /// <summary>
        /// Resumes the interupted material change i.e get ride of problems (purge/flush) and do purge/flush/clean
        /// </summary>
        /// <returns>
        /// - If the command is successful the return value is true.
        /// - If the communcation with the RCP service fails or the command itself fails the return value
        /// is false.
        /// </returns>
        public Boolean Resume()
        {
            try
            {
                // Takes no parameters; any other result is logged and returned as false, and
                // exceptions are swallowed.
                if ( this.PaintController.PCP.ExecuteCommand( CommandId.ResumeMaterialChange, null ).Result == CommandResultCode.Ok )
                {
                    return true;
                }
                else
                {
                    Log.Msg(Log.Severity.Error, this.GetType().ToString() + "::Resume()::Failed!");
                }
            }
            catch ( Exception ex )
            {
                Log.Exception( ex );
            }
            return false;
        }

        /// <summary>
        /// Aborts the material change 
        /// </summary>
        /// <returns>
        /// - If the command is successful the return value is true.
        /// - If the communcation with the RCP service fails or the command itself fails the return value is false.
        /// </returns>
        public Boolean Cancel()
        {
            try
            {
                // Same contract as Resume: only Ok succeeds, and every failure is logged and
                // returned as false.
                if ( this.PaintController.PCP.ExecuteCommand( CommandId.MaterialChangeCancel, null ).Result == CommandResultCode.Ok )
                {
                    return true;
                }
                else
                {
                    Log.Msg(Log.Severity.Error, this.GetType().ToString() + "::Cancel()::Failed!");
                }
            }
            catch ( Exception ex )
            {
                Log.Exception( ex );
            }
            return false;
        }
        #endregion
    }
}
