/*
 * Routes RobApi2 log calls into the application's Log, one method per kind. It takes effect once
 * an instance is passed to Logger.AddLogger.
 */
using System;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    class RobApi2Logger : Logger
    {
        protected override void intLogDebugMessage(string source, string message)
        {
            Log.Msg(Log.Severity.Debug, source, message);
        }

        protected override void intLogException(Exception ex)
        {
            Log.Exception(ex);
        }

        protected override void intLogMessage(int severity, string source, string message, params object[] args)
        {
            // The cast keeps the number, so each RobApi2 severity becomes the Log.Severity with
            // the same value.
            Log.Msg((Log.Severity)severity, source, message, args);
        }
    }
}
