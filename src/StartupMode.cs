/*
 * Startup modes with explicit values 0 to 2; Continue is 0 and the default.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum StartupMode
  {
    Continue = 0,
    Cancel = 1,
    CancelHome = 2
  }
}
