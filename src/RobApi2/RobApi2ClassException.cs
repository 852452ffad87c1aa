using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    /// <summary>
    /// RobApi2 Class Exception.
    /// </summary>
    [Serializable]
    public class RobApi2ClassException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RobApi2ClassException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The args.</param>
        public RobApi2ClassException(string message, params object[] args)
            : base(string.Format(message, args))
        {
        }
    }
}
