/*
 * Carries one ExecutionState to changed-event handlers; the constructor sets it and the public
 * setter can replace it.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid
{
    public class ExecutionStateEventArgs : EventArgs
    {
        ExecutionState _state;

        public ExecutionState State
        {
            get { return _state; }
            set { _state = value; }
        }

        public ExecutionStateEventArgs(ExecutionState State)
        {
            _state = State;
        }
    }
}
