/*
 * Calibration progress from 0 to 2 points, with -1 where calibration does not apply.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum CbsCalibrationState
  {
    NotApplicable = -1,
    NotCalibrated = 0,
    Point1Calibrated = 1,
    Point2Calibrated = 2
  }
}
