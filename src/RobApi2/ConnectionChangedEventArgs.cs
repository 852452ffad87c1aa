/*
 * Event data that carries the connection state reported when a controller connection changes.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    public class ConnectionChangedEventArgs : System.EventArgs
    {
        public ConnectionChangedEventArgs(RobApi2ConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }

        public RobApi2ConnectionState ConnectionState { get; private set; }
    }
}
