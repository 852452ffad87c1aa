/*
 * Robot states as bit flags 1 to 64, combinable with |; 0 means Unknown.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
  using System;

  [FlagsAttribute]
  public enum RobotstateState
  {
    Unknown = 0,
    Initializing = 1,
    SystemFailure = 2,
    Disabled = 4,
    Stopped = 8,
    StoppedInJob = 16,
    ExecutingIdle = 32,
    ExecutingJob = 64,
  }
}
