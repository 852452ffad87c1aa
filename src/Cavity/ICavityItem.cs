namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cavity
{
  /// <summary>
  /// CavityItem Interface
  /// </summary>
  public interface ICavityItem
  {
    /// <summary>
    /// Gets the cleaned.
    /// </summary>
    int Cleaned { get; }

    /// <summary>
    /// Gets the material.
    /// </summary>
    int Material { get; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the named material.
    /// </summary>
    string NamedMaterial { get; }

    /// <summary>
    /// Gets the number.
    /// </summary>
    int No { get; }

    /// <summary>
    /// Gets the sequence.
    /// </summary>
    string Sequence { get; }
  }
}
