/*
 * Holds one process-wide log sink for the RobApi2 code. Subclasses implement the three int
 * methods, and AddLogger installs an instance. AddLogger replaces any earlier sink rather than
 * adding another one. Each static log call does nothing until a sink is set.
 */
using System;
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    public abstract class Logger
    {
        private static Logger _logger;
        protected Logger()
        {
            
        }

        protected abstract void intLogMessage(int severity, string source, string message, params object[] args);

        protected abstract void intLogDebugMessage(string source, string message);

        protected abstract void intLogException(System.Exception ex);

        public static void AddLogger(Logger logger)
        {
            _logger = logger;
        }

        internal static void LogDebugMessage(string source, string message)
        {
            if (_logger != null)
            {
                _logger.intLogDebugMessage(source, message);
            }
        }

        internal static void LogException(System.Exception ex)
        {
            if (_logger != null)
            {
                _logger.intLogException(ex);
            }
        }

        internal static void LogMessage(Severity severity, string source, string message, params object[] args)
        {
            if (_logger != null)
            {
                // Severity is passed as its integer value, and the sink maps it back.
                _logger.intLogMessage((int)severity, source, message, args);
            }
        }
    }
}
