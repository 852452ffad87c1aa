namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cavity
{
  using System.Collections.Generic;

  /// <summary>
  /// Cavity interface
  /// </summary>
  public interface ICavity
  {
    /// <summary>
    /// Gets the cavities.
    /// </summary>
    IList<ICavityItem> Cavities { get; }

    /// <summary>
    /// Occurs when [cavity changed].
    /// </summary>
    event Handler<IEnumerable<ICavityItem>> CavityChanged;
  }
}
