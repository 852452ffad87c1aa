/*
 * Log severities, each a distinct bit from 0x01 to 0x08.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
  internal enum Severity
  {
    Info = 0x01,
    Warning = 0x02,
    Error = 0x04,
    Debug = 0x08,
  }
}
