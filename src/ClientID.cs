/*
 * Numbers client kinds from 1 to 4, with 0 for none and -1 for unknown.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum ClientID
  {
    Unknown = -1,
    None = 0,
    TPU = 1,
    PLC = 2,
    MIS = 3,
    GUI = 4
  }
}
