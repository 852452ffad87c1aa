/*
 * Reads the IP address the controller reports under the paint ipsip resource, with one GET per
 * call and no caching.
 */
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.RobApi2.Parser;
using System;
using System.Net;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    public class IpsIp
    {
        private readonly RwsTransport _transport;
        private string _url = "rw/paint/ipsip";

        internal IpsIp(RwsTransport transport)
        {
            _transport = transport;
        }

        internal RwsTransport Transport
        {
            get
            {
                return _transport;
            }
        }

        public IPAddress GetIPAddress() 
        {
            try
            {
                using (TransportResult transportResult = Transport.Get(_url))
                {
                    AppState appState = transportResult.ResultToAppState();
                    ResourceState resourceState = appState.State as ResourceState;

                    // A reply without an ipsip resource is reported as an error that names the
                    // URL.
                    Resource resource = resourceState.GetResource("ipsip");
                    if (resource == null)
                    {
                        throw new RobApi2ClassException("Resource '{0}' not found", _url);
                    }

                    // IPAddress.Parse throws a FormatException when the address text is not a
                    // valid IPv4 or IPv6 address.
                    return IPAddress.Parse(resource["address"]);
                }

            }
            catch (Exception ex)
            {
                // Every failure, including a transport or parse error, is logged and then rethrown
                // unchanged to the caller.
                Logger.LogException(ex);
                throw;
            }
        }
    }
}
