namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  /// <summary>
  /// Operation modes for the AGW axis of the AEX.
  /// </summary>
  public enum AexCleaningPosition
  {
    /// <summary>
    /// The applicator is lifted up to the cleaning position.
    /// Before performing the command is checked if the AGW has already reached
    /// a position below module's max height. If not, the command will be
    /// added to the function queue. Note that the function queue is not
    /// available for SSW with SC-60 version and lower.
    /// </summary>
    Up = 1,

    /// <summary>
    /// The applicator is lowered down to the home position.
    /// Before performing the command is checked if the AGW has already reached
    /// a position below module's maxheight. If not, the command will be
    /// added to the function queue. Note that the function queue is not
    /// available for SSW with SC-60 version and lower.
    /// </summary>
    Down = 2,

    /// <summary>
    /// The applicator is lifted up immediately to the cleaning position.
    /// No supervision is performed if the AGW has reached a module's max
    /// height and this command is performed immediately. Note that the
    /// parameter is valid only for SSW and SC-66 versions.
    /// </summary>
    ForceUp = 11,

    /// <summary>
    /// The applicator is lowered down immediately to the home position.
    /// No supervision is performed if the AGW has reached a module's max
    /// height and this command is performed immediately.
    /// </summary>
    ForceDown = 12
  }
}
