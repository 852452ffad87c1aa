using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    /// <summary>
    /// RobApi2ConnectionException
    /// </summary>
    [Serializable]
    public class RobApi2ConnectionException : Exception
    {
        /// <summary>
        /// RobApi2ConnectionException
        /// </summary>
        public RobApi2ConnectionException(string message)
            : base(message){}

        /// <summary>
        /// RobApi2ConnectionException
        /// </summary>
        public RobApi2ConnectionException(string message, Exception ex)
            : base(message, ex) { }
    }
}
