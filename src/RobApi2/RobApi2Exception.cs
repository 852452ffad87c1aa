/*
 * Thrown when a RobApi2 operation gets an unusable reply, for example a non-success answer to an
 * impersonation request.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    [Serializable]
    public class RobApi2Exception : Exception
    {
        public RobApi2Exception(string message)
            : base(message)
        {
        }

        public RobApi2Exception(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
