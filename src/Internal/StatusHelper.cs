/*
 * Turns a numeric status text, or a variable holding one, into a Status value and falls back to
 * Unknown instead of throwing.
 */
using System;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Rapid;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal
{
    internal class StatusHelper
    {
        public static Status UnpackStatus(string value)
        {
            try
            {
                // Codes 0 to 5 map in order from Initializing to ExecutingJob, so "3" gives
                // ExecutingIdle and "9" gives Unknown. Text that is not an integer throws in
                // int.Parse, is logged and also gives Unknown.
                switch (int.Parse(value))
                {
                    case 0:
                        return Status.Initializing;
                    case 1:
                        return Status.Disabled;
                    case 2:
                        return Status.Stopped;
                    case 3:
                        return Status.ExecutingIdle;
                    case 4:
                        return Status.StoppedInJob;
                    case 5:
                        return Status.ExecutingJob;
                    default:
                        return Status.Unknown;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Status.Unknown;
            }
        }

        public static Status UnpackStatus(Variable variable)
        {
            // A null variable gives Unknown without a log entry.
            if (variable == null)
                return Status.Unknown;

            try
            {
                return UnpackStatus(variable.Value);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Status.Unknown;
            }
        }
    }
}
