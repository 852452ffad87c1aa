namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Rcc
{
  using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
  using System.Linq;

  /// <summary>
  /// IRcc interface
  /// </summary>
  public interface IRcc
  {
    /// <summary>
    /// Gets a value indicating whether the device is calibrated.
    /// </summary>
    bool Calibrated { get; }

    /// <summary>
    /// Gets a value indicating whether the device is in position.
    /// </summary>
    bool InPosition { get; }

    /// <summary>
    /// Gets the color valve position.
    /// </summary>
    uint ColorValve { get; }

    /// <summary>
    /// Gets a value indicating whether the motor of the device is enabled.
    /// </summary>
    bool MotorEnabled { get; }

    /// <summary>
    /// Gets the actual position of the device.
    /// </summary>
    double ActualPosition { get; }
 
    /// <summary>
    /// Gets the state of the dock.
    /// </summary>
    RccDeviceDockState DockState { get; }

    /// <summary>
    /// Occurs when [changed].
    /// </summary>
    event Handler<RccChangedEventArgs> Changed;

    /// <summary>
    /// Docks the device.
    /// </summary>
    /// <returns>Command result.</returns>
    bool Dock();

    /// <summary>
    /// Undocks the device.
    /// </summary>
    /// <returns>Command result.</returns>
    bool Undock();

    /// <summary>
    /// Moves the device to the specified position.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <returns>Command result.</returns>
    bool Position(uint position);

    /// <summary>
    /// Cleans the entire device.
    /// </summary>
    /// <returns>Command result.</returns>
    bool CleanAll();

    /// <summary>
    /// Cleans the current position.
    /// </summary>
    /// <returns>Command result.</returns>
    bool CleanCurrent();

    /// <summary>
    /// Cancels the cleaning procedure.
    /// </summary>
    /// <returns>Command result.</returns>
    bool CleanCancel();

    /// <summary>
    /// Calibrates the device.
    /// </summary>
    /// <returns>Command result.</returns>
    bool Calibrate();

    /// <summary>
    /// Cleans the specified range.
    /// </summary>
    /// <param name="from">Position from.</param>
    /// <param name="to">Position to.</param>
    /// <returns>Command result.</returns>
    bool CleanRange(uint from, uint to);
  }
}
