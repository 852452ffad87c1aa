/*
 * Engine state ids with explicit values 0 to 9, alphabetical after Uninitialized.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
  internal enum McEnginestateId
  {
    Uninitialized = 0,
    Cancel = 1,
    Change = 2,
    Decide = 3,
    Idle = 4,
    Param = 5,
    Post = 6,
    Prepare = 7,
    Suspend = 8,
    Sync = 9,
  }
}
