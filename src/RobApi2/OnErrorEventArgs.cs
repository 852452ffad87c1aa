using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    /// <summary>
    /// Pairs an exception with a message describing where it arose; both are set only at
    /// construction.
    /// </summary>
    class OnErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OnErrorEventArgs"/> class.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The message.</param>
        internal OnErrorEventArgs(Exception exception, string message)
        {
            Exception = exception;
            Message = message;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        internal string Message { get; private set; }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        /// <value>The exception.</value>
        internal Exception Exception { get; private set; }
    }
}
