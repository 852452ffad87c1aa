/*
 * Same bit flags as RobotstateState plus RestrictedExecution at 128; 0 is Unknown and the default.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  using System;

  [FlagsAttribute]
  public enum Status
  {
    Unknown = 0,
    Initializing = 1,
    SystemFailure = 2,
    Disabled = 4,
    Stopped = 8,
    StoppedInJob = 16,
    ExecutingIdle = 32,
    ExecutingJob = 64,
    RestrictedExecution = 128
  }
}
