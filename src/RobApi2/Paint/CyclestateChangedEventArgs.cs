/*
 * Event data that carries the cycle state current when a cycle state change was announced.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    internal class CyclestateChangedEventArgs : System.EventArgs
    {
        private CyclestateState _state;

        public CyclestateChangedEventArgs(CyclestateState state)
        {
            _state = state;
        }

        public CyclestateState State
        {
            get
            {
                return _state;
            }
        }


    }
}
