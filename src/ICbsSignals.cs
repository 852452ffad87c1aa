/*
 * Exposes CBS angle, vertical position, brake, calibration and enable values, each paired with a
 * change event that passes the Cbs source and the new value; only Brake and Enabled can be set.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;

  internal interface ICbsSignals
  {
    double AngleAct { get; }
    double VertAct { get; }
    event Handler<Cbs, double> AngleActChanged;
    event Handler<Cbs, double> VertActChanged;

    bool Brake { get; set; }
    event Handler<Cbs, bool> BrakeChanged;

    CbsCalibrationState CalStatus { get; }
    event Handler<Cbs, CbsCalibrationState> CalStatusChanged;

    bool Enabled { get; set; }
    event Handler<Cbs, bool> EnabledChanged;
  }
}
