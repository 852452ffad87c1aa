namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  /// <summary>
  /// Choices for the AEX refurbish position.
  /// </summary>
  public enum AexParkingPosition
  {
    /// <summary>
    /// Applicator parking position 1b
    /// </summary>
    ToApplicator1 = 1,

    /// <summary>
    /// Applicator parking position 2b
    /// </summary>
    ToApplicator2 = 2,

    /// <summary>
    /// Applicator parking position 1b situated at a specified distance.
    /// </summary>
    ForceToApplicator1 = 11,

    /// <summary>
    /// Applicator parking position 2b situated at a specified distance.
    /// </summary>
    ForceToApplicator2 = 12
  }
}
