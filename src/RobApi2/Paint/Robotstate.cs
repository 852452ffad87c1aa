/*
 * Derives one robot state from two sources, the paint cycle state and the rapid execution state,
 * and announces each change of the derived value. While handlers are registered, it listens to
 * both sources and recomputes on each report. Without handlers, reading State fetches both current
 * values and runs the same derivation. No value is derived until both sources have reported at
 * least once.
 */
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Logging;
using System;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    using ExecutionState = DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid.ExecutionState;

    internal class Robotstate
    {
        /// <summary>
        /// Starts as Unknown and stays Unknown until both sources have reported.
        /// </summary>
        private RobotstateState _robotstateState = RobotstateState.Unknown;

        private CyclestateState _cyclestateState = CyclestateState.Unknown;
        private ExecutionState _executionState;

        // Both sources report on their own threads; the lock keeps each update of a field and
        // the state derived from it together.
        private object _lock = new object();

        private event EventHandler<RobotStateChangedEventArgs> _robotStateChanged;
        private RobApi2Connection _connection;
              
        internal Robotstate(RwsTransport transport, RobApi2Connection connection)
        {
           _connection = connection;
        }

        /// <summary>
        /// Each flag stays set until its source first reports. While either flag is set,
        /// UpdateState changes nothing.
        /// </summary>
        private bool _skipExecutionStateChanged = true;
        private bool _skipCycleStateChanged = true;

        public RobotstateState State
        {
            get
            {
                // With handlers registered, returns the value the source events keep up to date.
                if (IsSubscribed()) 
                {
                    return _robotstateState;
                }

                // Feeds the sources' current values through the same handlers. No handler is
                // registered at this point, so no event is fired.
                CycleStateChanged(this, new CyclestateChangedEventArgs(_connection.Paint.CycleState.State));
                ExecutionStateChanged(this, new ExecutionStateEventArgs(_connection.Rapid.ExecutionState));
                return _robotstateState;
            }
        }

        public void AddHandlerToChangedEvent(EventHandler<RobotStateChangedEventArgs> changed)
        {
            // The first handler subscribes to both sources; later ones get the current state at
            // once. The handler is added first, so the state derived from the sources' first
            // values reaches it.
            bool subscribed = IsSubscribed();
            _robotStateChanged += changed;
            if (!subscribed)
            {
                _connection.Paint.CycleState.AddHandlerToChangedEvent(CycleStateChanged);
                _connection.Rapid.AddHandlerToChangedEvent(ExecutionStateChanged);
            }
            else 
            {
                changed(this, new RobotStateChangedEventArgs(_robotstateState));
            }
        }
    
        /// <summary>
        /// Once the last handler is removed, both source subscriptions are dropped. The stored
        /// state and the flags keep their values.
        /// </summary>
        public void RemoveHandlerToChangedEvent(EventHandler<RobotStateChangedEventArgs> changed) 
        {
            _robotStateChanged -= changed;
            if (!IsSubscribed()) 
            {
                _connection.Paint.CycleState.RemoveHandlerToChangedEvent(CycleStateChanged);
                _connection.Rapid.RemoveHandlerToChangedEvent(ExecutionStateChanged);
            }
        }

        private void ExecutionStateChanged(object sender, ExecutionStateEventArgs e)
        {
          lock (_lock)
          {
            _executionState = e.State;
            _skipExecutionStateChanged = false;
            UpdateState();
          }
        }

        private void CycleStateChanged(object sender, CyclestateChangedEventArgs e)
        {
            lock (_lock)
            {
                _cyclestateState = e.State;
                _skipCycleStateChanged = false;
                UpdateState();
            }
        }

        /// <summary>
        /// Runs under _lock from either source handler, so the changed event is fired while the
        /// lock is held.
        /// </summary>
        private void UpdateState()
        {
            RobotstateState oldState = _robotstateState;

            if (_skipExecutionStateChanged || _skipCycleStateChanged)
            {
                return;
            }

            // Inhibited overrides any execution state.
            if (_cyclestateState == CyclestateState.Inhibited)
            {
                _robotstateState = RobotstateState.Disabled;
            }
            else switch (_executionState)
            {
                // An unknown execution state leaves the previous robot state as it was.
                case ExecutionState.Unkown:
                    if (_robotstateState == RobotstateState.Unknown)
                    {
                        _robotstateState = RobotstateState.Unknown;
                    }
                    break;
                // Stopped gives Stopped with cycle state Idle, Unknown with cycle state Unknown,
                // and StoppedInJob with any other cycle state, such as In_module or Pre_main.
                case ExecutionState.Stopped:
                    if (_cyclestateState == CyclestateState.Idle)
                    {
                        _robotstateState = RobotstateState.Stopped;
                    }
                    else if (_cyclestateState == CyclestateState.Unknown)
                    {
                        _robotstateState = RobotstateState.Unknown;
                    }
                    else
                    {
                        _robotstateState = RobotstateState.StoppedInJob;
                    }
                    break;
                // Running gives ExecutingIdle only with cycle state Idle; every other cycle state,
                // Unknown included, gives ExecutingJob.
                case ExecutionState.Running:
                    if (_cyclestateState == CyclestateState.Idle)
                    {
                        _robotstateState = RobotstateState.ExecutingIdle;
                    }
                    else
                    {
                        _robotstateState = RobotstateState.ExecutingJob;
                    }
                    break;
            }

            // Execution states not handled above leave the robot state unchanged, and the event
            // fires only when the value differs. For example, execution going from Running to
            // Stopped while the cycle is Idle moves ExecutingIdle to Stopped and fires once.
            if (oldState != _robotstateState)
            {
                FireChangedEvent();
            }
        }

        private void FireChangedEvent()
        {
            if (_robotStateChanged != null)
            {
                _robotStateChanged(this, new RobotStateChangedEventArgs(_robotstateState));
            }

        }

        /// <summary>
        /// A non-null multicast delegate holds at least one entry, so this is true exactly when a
        /// handler is registered.
        /// </summary>
        private bool IsSubscribed()
        {
            return (_robotStateChanged != null && _robotStateChanged.GetInvocationList().Count() > 0);
        }
    }
}
