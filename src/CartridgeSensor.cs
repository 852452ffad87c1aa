/*
 * Numbers eight cartridge sensors 1 to 8: Home, DSF and DSD for each of two cartridges, then two
 * more.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  public enum CartridgeSensor
  {
    Cartridge1Home = 1,
    Cartridge1DSF = 2,
    Cartridge1DSD = 3,
    Cartridge2Home = 4,
    Cartridge2DSF = 5,
    Cartridge2DSD = 6,
    DSFCartridge1 = 7,
    DSFCartridge2 = 8
  }
}
