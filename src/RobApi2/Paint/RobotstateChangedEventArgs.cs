/*
 * Event data that carries the robot state derived at the moment a robot state change was
 * announced.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    public class RobotStateChangedEventArgs : System.EventArgs
    {
        private RobotstateState _state;

        public RobotStateChangedEventArgs(RobotstateState State)
        {
            _state = State;
        }

        public RobotstateState State
        {
            get 
            {
                return _state;
            }
        }
    }
}
