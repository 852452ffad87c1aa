/*
 * Declares a callback type that takes an AppState from the RobApi2 parser namespace.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
  using DRAVEVIO.Robotics.RobApi2.Parser;

  internal delegate void HtmlEventHandler(AppState data);
}
