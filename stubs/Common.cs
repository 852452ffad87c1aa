// Stand-in for the maker's common libraries that src/ calls: the Handler delegates, the Log
// facade and the culture-independent number conversion. Only the members src/ uses are here.
using System;
using System.Diagnostics;
using System.Globalization;

namespace DRAVEVIO.Robotics.Paint
{
    public delegate void Handler();

    public delegate void Handler<T>(T value);

    public delegate void Handler<TSender, TValue>(TSender sender, TValue value);
}

namespace DRAVEVIO.Robotics.Paint.Logging
{
    /// <summary>
    /// Writes each message with its time, severity and source through System.Diagnostics.Trace.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Info, Warning, Error and Debug carry the values of RobApi2's Severity, which
        /// RobApi2Logger casts into this enum.
        /// </summary>
        public enum Severity
        {
            Info = 1,
            Warning = 2,
            Error = 4,
            Debug = 8,
            Minimal = 16,
            Normal = 32,
            DevelopmentDebug = 64,
            DEBUG = Debug,
            WARNING = Warning
        }

        public static void Msg(Severity severity, string message)
        {
            Write(severity, string.Empty, message);
        }

        public static void Msg(Severity severity, string source, string message, params object[] args)
        {
            Write(severity, source, args != null && args.Length > 0 ? string.Format(message, args) : message);
        }

        public static void Exception(System.Exception exception)
        {
            Write(Severity.Error, exception.Source, exception.ToString());
        }

        private static void Write(Severity severity, string source, string message)
        {
            Trace.WriteLine(string.Format("{0:HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, severity, source, message));
        }
    }
}

namespace DRAVEVIO.Robotics.Paint.Convert
{
    public static class Convert
    {
        /// <summary>
        /// Parses the controller's decimal text, which always uses '.' as separator.
        /// </summary>
        public static double ToDouble(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
