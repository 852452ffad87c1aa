namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
  /// <summary>
  /// Dock state of rcc device.
  /// </summary>
  public enum RccDeviceDockState
  {
    /// <summary>
    /// Unknown.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Device is undocked.
    /// </summary>
    Undocked = 1,
    /// <summary>
    /// Device is docked.
    /// </summary>
    Docked = 2
  }
}
