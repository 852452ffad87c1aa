namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cyclestate
{
  /// <summary>
  /// ICyclestate Interface.
  /// </summary>
  public interface ICyclestate
  {
    /// <summary>
    /// Gets Cyclestate.
    /// </summary>
    CyclestateState Cyclestate { get; }

    /// <summary>
    /// State Changed Handler
    /// </summary>
    event Handler<CyclestateState> CyclestateChanged;
  }
}
