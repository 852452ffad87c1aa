/*
 * Upgrade states 0 to 3; Downloading is 0 and the default.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum UpgradeState
  {
    Downloading = 0,
    Failed = 1,
    Success = 2,
    Idle = 3
  }
}
