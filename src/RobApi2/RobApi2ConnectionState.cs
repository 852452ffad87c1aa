/*
 * Connection states numbered by position from 0 (Unknown) to 8 (WebsocketClosed).
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
  public enum RobApi2ConnectionState
  {
    Unknown,
    Error,
    WebsocketErrorClosed,
    LoggedOff,
    StatlessConnected,
    Impersonated,
    WebsocketConnecting,
    WebsocketOpen,
    WebsocketClosed
  }
}
