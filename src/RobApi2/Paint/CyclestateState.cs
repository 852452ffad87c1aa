/*
 * Cycle states numbered by position from 0 (Unknown) through 6 (Idle).
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
  internal enum CyclestateState
  {
    Unknown,
    Mc_main,
    Pre_main,
    In_module,
    Post_main,
    Inhibited,
    Idle
  }
}
