namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cavity
{
  /// <summary>
  /// Cavity Status
  /// </summary>
  public enum CavityState
  {
    /// <summary>
    /// Pushed Solvent state
    /// </summary>
    PushedSolvent = -7,

    /// <summary>
    /// Pushing Solvent State
    /// </summary>
    PushingSolvent = -6,

    /// <summary>
    /// Emergency cleaned
    /// </summary>
    EmyCleaned = -5,

    /// <summary>
    /// Solvent
    /// </summary>
    Solvent = -4,

    /// <summary>
    /// Loading
    /// </summary>
    Loading = -3,

    /// <summary>
    /// Cleaned
    /// </summary>
    Cleaned = -2,

    /// <summary>
    /// Cleaning
    /// </summary>
    Cleaning = -1,

    /// <summary>
    /// Undefined
    /// </summary>
    Undefined = 0
  }
}
