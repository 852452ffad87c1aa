namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  /// <summary>
  /// Operation modes for AEX chucking supervision.
  /// </summary>
  public enum AexChuckingOperation
  {
    /// <summary>
    /// EV11 is activated.
    /// Before performing the chucking commands are added to the function queue if
    /// the AGW axis and rotary axis tips have not reached <see cref="AexCleaningPosition.Up"/>
    /// position. Note that the function queue is not available in this version.
    /// If EV11 did not return to inactive position after the operation, the Pilot is active.
    /// </summary>
    Chuck = 1,

    /// <summary>
    /// EV11  is deactivated.
    /// Before performing the chucking commands are added to the function queue if
    /// the AGW axis and rotary axis tips have not reached <see cref="AexCleaningPosition.Up"/>
    /// position. Note that the function queue is not available in this version.
    /// If EV11 did not return to inactive position after the operation, the Pilot is active.
    /// </summary>
    Unchuck = 2,

    /// <summary>
    /// EV11 is activated.
    /// This option means there will be no supervision for the condition of the AGW
    /// and rotary axis tips being at <see cref="AexCleaningPosition.Up"/> position.
    /// This command is issued immediately.
    /// Note that the parameter is valid only for SSW and SC-66 versions.
    /// If EV11 did not return to inactive position after the operation, the Pilot is active.
    /// </summary>
    ForceChuck = 11,

    /// <summary>
    /// EV11 is deactivated.
    /// This option means there will be no supervision for the condition of the AGW
    /// and rotary axis tips being at <see cref="AexCleaningPosition.Up"/> position.
    /// This command is issued immediately.
    /// If EV11 did not return to inactive position after the operation, the Pilot is active.
    /// </summary>
    ForceUnchuck = 12
  }
}
