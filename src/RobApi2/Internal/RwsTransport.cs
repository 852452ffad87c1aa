using System;
using System.Collections.Generic;
using System.Threading;
using DRAVEVIO.Robotics.Paint.Net.Http;
using System.Text;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal
{
    /// <summary>
    /// State fields are read and written both on callers' threads and on pool threads that
    /// reconnect the websocket.
    /// </summary>
    internal class RwsTransport : IDisposable
    {
        #region Life time

        /// <summary>
        /// No request is sent here. The HTTP client is created on first use, and the uid to
        /// impersonate starts at 0, which means no impersonation.
        /// </summary>
        internal RwsTransport(string hostId, string user, string password)
        {
            _hostId = hostId;
            _user = user;
            _password = password;
            // Subscription state changes pass through _subscription_ConnectionChanged before
            // reaching this class's own ConnectionChanged listeners.
            _subscription = new Subscription(this);
            _subscription.ConnectionChanged += new EventHandler<ConnectionChangedEventArgs>(_subscription_ConnectionChanged);
        }

        #endregion

        #region StateHandling

        /// <summary>
        /// Serves as the request timeout in milliseconds and as the pause between reconnect
        /// attempts.
        /// </summary>
        private const int _defaultTimeout = 5000;

        internal event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        /// <summary>
        /// The code compares this with &lt; and &gt; against StatlessConnected. States below it
        /// clear _impersonated, and a state above it is kept when a request later reports
        /// StatlessConnected.
        /// </summary>
        private RobApi2ConnectionState _connectionState;

        private object _lockObject = new object();

        #endregion


        #region Properties

        public string HostId
        {
            get { return _hostId; }
        }

        public string Password
        {
            get { return _password; }
        }

        public string User
        {
            get { return _user; }
        }

        /// <summary>
        /// Created on first use with the current credentials. Impersonate replaces this client and
        /// SetImpersonateUid updates its credentials, so callers must not keep the instance.
        /// </summary>
        private RobHttpClient HttpClient
        {
            get
            {
                if (_robHttpClient == null)
                {
                    _robHttpClient = new RobHttpClient(_user, _password);
                }
                return _robHttpClient;
            }
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Runs without forcing, so if the uid is unchanged it only logs.
        /// </summary>
        internal void SetImpersonateUid(uint uid, string user, string password)
        {
            SetImpersonateUid(uid, user, password, false);
        }

        /// <summary>
        /// forceRun redoes the logout and impersonation even when uid and user are unchanged. The
        /// request methods use it to recover after RobApiNotWorkingException; a recovery whose own
        /// logout or impersonation fails the same way starts no further one.
        /// </summary>
        private void SetImpersonateUid(uint uid, string user, string password, bool forceRun)
        {
            if (forceRun && _recovering)
            {
                return;
            }
            try
            {
                if (forceRun)
                {
                    _recovering = true;
                }
                Log.Msg(Log.Severity.Minimal, "RwsTranpsort::SetImpersonateUid", String.Format("uid:{0}, user:{1}", uid, user));
                // With the same uid, nothing is sent. With a new uid and the same user, logout is
                // skipped and only Impersonate runs. With a new user, any open websocket is closed
                // and the session is logged out first.
                if (forceRun || _uidToImpersonate != uid)
                {
                    bool reconnectWebsocket = false;
                    if (forceRun || user != _user)
                    {
                        if (_subscription.HaveSubscriptions())
                        {
                            Log.Msg(Log.Severity.Minimal, "RwsTranpsort::SetImpersonateUid", "WebsocketOpen");
                            try
                            {
                                // Errors from closing are only logged, and reconnectWebsocket is
                                // still set so a new socket is opened afterwards.
                                _subscription.Close();
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex);
                            }
                            reconnectWebsocket = true;
                        }
                        // Logout sets the state to LoggedOff and clears cookies, so the old
                        // session's cookie is not sent with the new user's requests.
                        Logout();
                    }
                    _user = user;
                    _password = password;
                    if (_robHttpClient != null)
                    {
                        _robHttpClient.SetUserAndPassword(_user, _password);
                    }
                    // Cleared so Impersonate does not return early. The new uid is stored before
                    // Impersonate runs.
                    _impersonated = false;
                    _uidToImpersonate = uid;
                    Impersonate();

                    if (reconnectWebsocket)
                    {
                        // Reconnection runs on a pool thread after 100 ms, so this method returns
                        // without waiting for the websocket.
                        System.Threading.ThreadPool.QueueUserWorkItem(
                            delegate(object o)
                            {
                                System.Threading.Thread.Sleep(100);
                                Log.Msg(Log.Severity.Minimal, "RwsTransport", "SetImpersonateUid");
                                ReconnectWebSocket();
                            });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure marks the session as not impersonated, so the next StatlessConnected
                // report retries impersonation when a uid is set. The exception is not passed to
                // the caller.
                _impersonated = false;
                Log.Exception(ex);
            }
            finally
            {
                // Reset in finally, so a failed recovery does not block later ones.
                if (forceRun)
                {
                    _recovering = false;
                }
            }
        }

        /// <summary>
        /// Unlike the raw request methods, this calls EnsureSuccessStatusCode on the result. The
        /// result is disposed before the parsed AppState is returned.
        /// </summary>
        internal AppState GetAppState(string path)
        {
            try
            {
                using (TransportResult result = Get(path))
                {
                    result.EnsureSuccessStatusCode();
                    return result.ResultToAppState();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }

        internal TransportResult Get(string path)
        {
            return Get(path, _defaultTimeout);
        }

        internal TransportResult Get(string path, int timeout)
        {
            try
            {
                string actualPath = string.Empty;
                if (!path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    actualPath = String.Format("http://{0}/{1}", _hostId, path);
                }
                else
                {
                    actualPath = path;
                }

                Logger.LogDebugMessage("Get", actualPath);
                HttpRequest request = new HttpRequest(actualPath, "GET", timeout);
                var response = HttpClient.GetResponse(request);

                // A logout response must not report StatlessConnected, because that could start
                // impersonation on the session being closed. Logout sets LoggedOff itself.
                if (!path.Equals("logout", StringComparison.OrdinalIgnoreCase))
                {
                    SetConnectionState(RobApi2ConnectionState.StatlessConnected);
                }
                return new TransportResult(response);
            }
            catch (RobApiNotWorkingException rex)
            {
                Logger.LogException(rex);
                // Forces a logout and a new impersonation with the current credentials, then still
                // rethrows. The failed request itself is not retried here.
                SetImpersonateUid(_uidToImpersonate, _user, _password, true);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Logger.LogDebugMessage(this.GetType().Name, path);
                throw;
            }
        }

        internal TransportResult Post(string path, Dictionary<string, string> parameters)
        {
            return Post(path, parameters, _defaultTimeout);
        }

        internal TransportResult Post(string path, Dictionary<string, string> parameters, int timeout)
        {
            try
            {
                string actualPath = string.Empty;
                if (!path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    actualPath = String.Format("http://{0}/{1}", _hostId, path);
                }
                else
                {
                    actualPath = path;
                }

                Logger.LogDebugMessage("Post", actualPath);
                HttpRequest request = new HttpRequest(actualPath, "POST", timeout);
                StringBuilder paramSb = new StringBuilder();
                // A null dictionary throws here, and the error is logged and rethrown like any
                // other request error.
                foreach (var kvp in parameters)
                {
                    request.AddParameter(kvp.Key, kvp.Value);
                    paramSb.Append(String.Format("{0} : {1}, ", kvp.Key, kvp.Value));
                }
                Logger.LogDebugMessage("Post", paramSb.ToString());
                var response = HttpClient.GetResponse(request);
                SetConnectionState(RobApi2ConnectionState.StatlessConnected);
                return new TransportResult(response);
            }
            catch (RobApiNotWorkingException rex)
            {
                Logger.LogException(rex);
                SetImpersonateUid(_uidToImpersonate, _user, _password, true);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Logger.LogDebugMessage(this.GetType().Name, path);
                throw;
            }
        }

        internal TransportResult Put(string path, Dictionary<string, string> parameters)
        {
            return Put(path, parameters, _defaultTimeout);
        }

        internal TransportResult Put(string path, Dictionary<string, string> parameters, int timeout)
        {
            try
            {
                string actualPath = string.Empty;
                if (!path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    actualPath = String.Format("http://{0}/{1}", _hostId, path);
                }
                else
                {
                    actualPath = path;
                }

                Logger.LogDebugMessage("Put", actualPath);
                HttpRequest request = new HttpRequest(actualPath, "PUT", timeout);
                StringBuilder paramSb = new StringBuilder();
                foreach (var kvp in parameters)
                {
                    request.AddParameter(kvp.Key, kvp.Value);
                    paramSb.Append(String.Format("{0} : {1}, ", kvp.Key, kvp.Value));
                }
                Logger.LogDebugMessage("Put", paramSb.ToString());
                var response = HttpClient.GetResponse(request);
                SetConnectionState(RobApi2ConnectionState.StatlessConnected);
                return new TransportResult(response);
            }
            catch (RobApiNotWorkingException rex)
            {
                Logger.LogException(rex);
                SetImpersonateUid(_uidToImpersonate, _user, _password, true);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Logger.LogDebugMessage(this.GetType().Name, path);
                throw;
            }
        }

        internal TransportResult Delete(string path)
        {
            return Delete(path,_defaultTimeout);
        }

        internal TransportResult Delete(string path, int timeout)
        {
            try
            {
                string actualPath = string.Empty;
                if (!path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    actualPath = String.Format("http://{0}/{1}", _hostId, path);
                }
                else
                {
                    actualPath = path;
                }

                Logger.LogDebugMessage("Delete", actualPath);  
                HttpRequest request = new HttpRequest(actualPath, "DELETE",timeout);

                // Unlike Get, Post and Put, this reports no connection state, so it neither
                // changes the state nor triggers impersonation.
                return new TransportResult(HttpClient.GetResponse(request));
            }
            catch (RobApiNotWorkingException rex)
            {
                Logger.LogException(rex);
                SetImpersonateUid(_uidToImpersonate, _user, _password, true);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }

        }

        /// <summary>
        /// An error in the logout request is only logged; the state still becomes LoggedOff and the
        /// cookies are still cleared.
        /// </summary>
        internal void Logout()
        {
            TransportResult transportResult = null;
            try
            {
                transportResult = Get("logout");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                if (transportResult != null)
                {
                    transportResult.Dispose();
                }
            }
            Log.Msg(Log.Severity.Minimal, "RwsTranpsort::Logout", String.Format("_connectionState:{0}", _connectionState));
            SetConnectionState(RobApi2ConnectionState.LoggedOff);
            _robHttpClient.ClearCookieManager();
        }

        #endregion
        
        #region Private methods

        private void Impersonate()
        {
            // A new client is built every time, even when the method then returns early.
            _robHttpClient = new RobHttpClient(_user, _password);
            if (_impersonated || _uidToImpersonate == 0)
            {
                return;
            }
            // Set before the request so that the StatlessConnected reported by the Post below does
            // not call Impersonate again.
            _impersonated = true;
            Log.Msg(Log.Severity.Minimal, "RwsTranpsort::Impersonate", String.Format("_uidToImpersonate = {0}", _uidToImpersonate));
            Dictionary<string, string> parameterList = new Dictionary<string, string>();
            parameterList.Add("uid", _uidToImpersonate.ToString());
            using (TransportResult result = Post("users?action=impersonate", parameterList))
            {
                if (!result.IsSuccessStatusCode)
                {
                    _impersonated = false;
                    throw new RobApi2Exception("not possible to impersonate");
                }
            }

            // Reached only after a successful reply. The Post has already reported
            // StatlessConnected, and this raises the state to Impersonated.
            SetConnectionState(RobApi2ConnectionState.Impersonated);
        }

        private Exception UpdateConnectionStateAndThrowException(Exception ex)
        {
            SetConnectionState(RobApi2ConnectionState.Error);
            return new RobApi2ConnectionException(ex.Message, ex);
        }

        private void _subscription_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            // Unknown is logged and dropped, so it never reaches SetConnectionState or
            // ConnectionChanged listeners.
            if (e.ConnectionState == RobApi2ConnectionState.Unknown)
            {
                Logger.LogMessage(Severity.Info, "RwsTransport", "RobApi2ConnectionState.Unknown");
                return;
            }

            SetConnectionState(e.ConnectionState);

            if (e.ConnectionState == RobApi2ConnectionState.WebsocketErrorClosed ||
                e.ConnectionState == RobApi2ConnectionState.WebsocketClosed)
            {
                
                // Reconnects only while something still listens. The wait and the retry loop run
                // on a pool thread, not on the thread that raised the event.
                if (_subscription.HaveSubscriptions())
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(
                        delegate(object o)
                        {
                            Log.Msg(Log.Severity.Minimal, "RwsTransport", "_subscription_ConnectionChanged");
                            System.Threading.Thread.Sleep(100);
                            ReconnectWebSocket();
                        });

                }
            }
        }

        /// <summary>
        /// Keeps retrying every 5 s until an HTTP probe succeeds, the state is past
        /// StatlessConnected and the subscription reconnects, or the transport is disposed.
        /// </summary>
        private void ReconnectWebSocket()
        {
            while (!_disposed)
            {
                try
                {
                    // A GET of the root path serves as the probe. On success it reports
                    // StatlessConnected, which can run impersonation before Get returns.
                    using (TransportResult transportResult = Get("/"))
                    {
                        if (transportResult.IsSuccessStatusCode)
                        {
                            Thread.Sleep(500);
                            // Reconnects only when the state is above StatlessConnected. While the
                            // state is merely stateless, the loop waits 5 s and probes again.
                            if (_connectionState > RobApi2ConnectionState.StatlessConnected &&
                                _subscription.Reconnect())
                            {
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                // Also reached after an exception, so an unreachable host is probed about every 5
                // s plus the request timeout.
                Thread.Sleep(_defaultTimeout);
            }
        }

        private void SetConnectionState(RobApi2ConnectionState robApi2ConnectionState)
        {
            // Repeated reports of the same state are dropped, so listeners see only changes and
            // impersonation is not retried on every request.
            if (_connectionState == robApi2ConnectionState)
            {
                return;
            }

            // A state below StatlessConnected means the session is gone, so the next
            // StatlessConnected report impersonates again.
            if (robApi2ConnectionState < RobApi2ConnectionState.StatlessConnected)
            {
                _impersonated = false;
            }
            else if (!_impersonated && _uidToImpersonate != 0 && robApi2ConnectionState == RobApi2ConnectionState.StatlessConnected)
            {
                // Any successful stateless request after a loss triggers impersonation. Without a
                // uid there is none, and the fresh client Impersonate makes would drop the session
                // cookie that the websocket is opened with.
                // Impersonate can itself move the state to Impersonated before this call goes on.
                Impersonate();
            }

            // Keeps a higher state. For example, Impersonated followed by a request's
            // StatlessConnected leaves the state at Impersonated and raises no event.
            if (_connectionState > RobApi2ConnectionState.StatlessConnected &&
                robApi2ConnectionState == RobApi2ConnectionState.StatlessConnected)
            {
                return;
            }
            
            Log.Msg(Log.Severity.Minimal, "RwsTransport", String.Format("ConnectionState:{0}", robApi2ConnectionState));
            
            _connectionState = robApi2ConnectionState;

            // Raised on whatever thread reported the state, including pool threads.
            if (ConnectionChanged != null)
            {
                ConnectionChanged(this, new ConnectionChangedEventArgs(_connectionState));
            }
        }

        #endregion

        internal bool AddSubscription(HttpEventSubscription httpEventSubscription)
        {
            // The Subscription object holds the subscriptions. Its HaveSubscriptions result
            // decides whether the websocket is closed and reopened on a user change or a close.
            return _subscription.AddSubscription(httpEventSubscription);
        }

        internal bool RemoveSubscription(HttpEventSubscription httpEventSubscription)
        {
            return _subscription.RemoveSubscription(httpEventSubscription);
        }

        internal KeyValuePair<string,string> GetCookiePair(string name)
        {
            // Reads from the current client, so after Impersonate or Logout the cookie comes from
            // the newer session.
            return HttpClient.GetCookiePair(name);
        }

        #region IDisposable
        private bool _disposed;
        private RobHttpClient _robHttpClient;
        private Subscription _subscription;

        /// <summary>
        /// Setting _disposed ends a running ReconnectWebSocket loop after its current attempt. The
        /// client reference is set to null rather than disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_subscription != null)
                {
                    _subscription.Dispose();
                }
                
                if (_robHttpClient != null)
                {
                    _robHttpClient = null;
                }
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        private string _hostId;
        private string _user;
        private string _password;
        /// <summary>
        /// True once impersonation was requested for the current session. Cleared on failure and
        /// whenever a state below StatlessConnected is set.
        /// </summary>
        private bool _impersonated;
        private bool _recovering;
        /// <summary>
        /// 0 means no impersonation. Impersonate and SetConnectionState then skip the request.
        /// </summary>
        private uint _uidToImpersonate;
    }
}
