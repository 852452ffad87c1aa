/*
 * Names three cartridge positions, numbered 1 to 3, so zero matches no member.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum CartridgePosition
  {
    Home = 1,
    DSF = 2,
    DSD = 3
  }
}
