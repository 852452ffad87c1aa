namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cyclestate
{
  /// <summary>
  /// CyclestateState.
  /// </summary>
  public enum CyclestateState
  {
    /// <summary>
    /// State: Unknown.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// State: Mc_main.
    /// </summary>
    Mc_main = 1,

    /// <summary>
    /// State: Pre_main.
    /// </summary>
    Pre_main = 2, 

    /// <summary>
    /// State: In_module.
    /// </summary>
    In_module = 3, 

    /// <summary>
    /// State: Post_main.
    /// </summary>
    Post_main = 4,

    /// <summary>
    /// State: Inhibited.
    /// </summary>
    Inhibited = 5,

    /// <summary>
    /// State: Idle.
    /// </summary>
    Idle = 6
  }
}
