/*
 * Adapts the paint connection's engine state to IMcEnginestate. The state property reads the
 * connection's current value on each get. The change event relays the connection's event with the
 * state converted to McEnginestateState. The wrapper keeps its own handler list and keeps its
 * relay method hooked on the connection while that list has subscribers.
 */
using System;
using Domain = DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.McEngineState
{
    /// <summary>
    /// Carries the state that an engine state change reports.
    /// </summary>
    public class McEnginestateChangedEventArgs : EventArgs
    {
        private McEnginestateState _mcEngineStateId;


        public McEnginestateChangedEventArgs(McEnginestateState mcEngineStateId)
        {
            this._mcEngineStateId = mcEngineStateId;
        }


        public McEnginestateState State
        {
            get { return _mcEngineStateId; }
        }
    }

    public class McEnginestateRw6 : IMcEnginestate
    {
        private Controller _paintController;
        /// <summary>
        /// Private handler list behind the public event. It is null when there are no subscribers,
        /// which is how add and remove decide when to hook and unhook the connection.
        /// </summary>
        private event Handler<McEnginestateState> _mcEnginestateChanged;


        public McEnginestateRw6(Controller paintController)
        {
            _paintController = paintController;
        }


        private void FireMcEnginestateChanged(McEnginestateState state)
        {
            // Null check covers the case where every subscriber has been removed; the field is read
            // once, so a removal in between cannot null it.
            var mcEnginestateChanged = _mcEnginestateChanged;
            if(mcEnginestateChanged != null)
                mcEnginestateChanged(state);
        }


        #region IMcEnginestate Members

        public event Handler<McEnginestateState> McEnginestateChanged
        {
            add
            {
                // Hooks the connection-level event for the first handler only.
                if (_mcEnginestateChanged == null)
                    _paintController.RobApi2Connection.Paint.McEngineState.AddHandlerToChangedEvent(RobApi2McEnginestateChanged);
                _mcEnginestateChanged += value;
            }
            remove
            {
                _mcEnginestateChanged -= value;
                // The hook on the connection is released when the last handler is gone.
                if (_mcEnginestateChanged == null)
                    _paintController.RobApi2Connection.Paint.McEngineState.RemoveHandlerToChangedEvent(RobApi2McEnginestateChanged);
            }
        }

        private void RobApi2McEnginestateChanged(object sender, Domain.McEnginestateChangedEventArgs args)
        {
            // Converting one enum to another keeps the underlying number, so each domain state
            // becomes the McEnginestateState with the same value.
            FireMcEnginestateChanged((McEnginestateState)args.State);
        }

        McEnginestateState IMcEnginestate.McEnginestate
        {
            get { return (McEnginestateState)_paintController.RobApi2Connection.Paint.McEngineState.State; }
        }

        /// <summary>
        /// Forwards to the public event, so both routes share one handler list and one connection
        /// hook.
        /// </summary>
        event Handler<McEnginestateState> IMcEnginestate.McEnginestateChanged
        {
            add { McEnginestateChanged += value; }
            remove { McEnginestateChanged -= value; }
        }
        #endregion
    }
}
