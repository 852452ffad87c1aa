/*
 * RAPID execution states numbered by position: Unkown 0, Stopped 1, Running 2.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid
{
  public enum ExecutionState
  {
    Unkown,
    Stopped,
    Running
  }
}
