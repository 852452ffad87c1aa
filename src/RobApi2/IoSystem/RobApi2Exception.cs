/*
 * Exception type that carries only a message and is marked serializable.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.IoSystem
{
    [Serializable]
    public class RobApi2Exception : Exception
    {
        public RobApi2Exception(string message) : base(message)
        {
        }
    }
}
