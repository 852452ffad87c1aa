/*
 * Names the left and right cartridge choices as 1 and 2; zero matches neither.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum CartridgeSelect
  {
    Left = 1,
    Right = 2
  }
}
