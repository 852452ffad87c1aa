/*
 * Execution states numbered by position from 0 (Unknown), so reordering members changes their
 * values.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum ExecutionState
  {
    Unknown,
    Init,
    SysFail,
    EmergencyStop,
    EmergencyStopNotAcknowledged,
    GuardStop,
    MotorsOff,
    Stopped,
    Error,
    ExecutingIdle,
    StoppedInJob,
    ExecutingJob
  }
}
