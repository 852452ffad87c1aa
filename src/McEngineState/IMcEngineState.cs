namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.McEngineState
{
  /// <summary>
  /// IMcEnginestate
  /// </summary>
  public interface IMcEnginestate
  {
    /// <summary>
    /// Gets Mcenginestate.
    /// </summary>
    McEnginestateState McEnginestate{ get; }

    /// <summary>
    /// State Changed Handler
    /// </summary>
    event Handler<McEnginestateState> McEnginestateChanged;
    }

  /// <summary>
  /// McEnginestateState
  /// </summary>
  public enum McEnginestateState
    {
    /// <summary>
    /// Uninitialized
    /// </summary>
    Uninitialized,

    /// <summary>
    /// Cancel
    /// </summary>
    Cancel,
     
    /// <summary>
    /// Change
    /// </summary>
    Change, 
    
    /// <summary>
    /// Decide
    /// </summary>
    Decide, 
    
    /// <summary>
    /// Idle
    /// </summary>
    Idle, 

    /// <summary>
    /// Param
    /// </summary>
    Param, 
    
    /// <summary>
    /// Post
    /// </summary>
    Post, 
    
    /// <summary>
    /// Prepare
    /// </summary>
    Prepare, 
    
    /// <summary>
    /// Suspend
    /// </summary>
    Suspend,
    
    /// <summary>
    /// Sync
    /// </summary>
    Sync
  }
}
