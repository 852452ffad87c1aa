using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.RobApi2.Parser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Net;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal
{
    /// <summary>
    /// Connection state changes are reported through ConnectionChanged, except the Error state,
    /// which is recorded but not raised.
    /// </summary>
    public class Subscription : IDisposable
    {
        internal event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        private List<HttpEventSubscription> _httpEventSubscriptions = new List<HttpEventSubscription>();
        /// <summary>
        /// Both null and empty mean no group exists. Close sets it to empty, while OnClose and
        /// Reconnect set it to null, and AddSubscription treats either value as the signal to
        /// create a new group.
        /// </summary>
        private volatile string _subscriptionGroup = string.Empty;
        private object _lockObject = new object();
        /// <summary>
        /// The keep-alive interval is 30 seconds, measured from the last message or open event.
        /// </summary>
        private int _timeoutInMilliseconds = 30 * 1000;
        private RwsTransport _transport;
        private WebSocket _websocket;
        private Timer _keepAliveTimer;
        private bool _disposed;
        private RobApi2ConnectionState _connectionState;

        /// <summary>
        /// Used only as a monitor lock for AddSubscription, RemoveSubscription and Reconnect.
        /// Monitor locks are reentrant, so Reconnect can call AddSubscription while holding it.
        /// </summary>
        private object _semaphore = new object();

        internal Subscription(RwsTransport transport)
        {
            _transport = transport;
            // The timer is created disarmed and is first armed by the open handler.
            _keepAliveTimer = new Timer(KeepAliveTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// A new websocket with the "robapi2_subscription" subprotocol is built only when none
        /// exists, so the handlers are attached once per instance.
        /// </summary>
        private void InitWebsocketPoll()
        {
            SetConnectionState(RobApi2ConnectionState.WebsocketConnecting);
            string websocketUrl = string.Format("ws://{0}/poll", _transport.HostId);
            if (_websocket == null)
            {
                _websocket = new WebSocket(websocketUrl, new string[] { "robapi2_subscription" });
                _websocket.Log.Output = (d, message) => Logger.LogDebugMessage("WebSocket", d.Message);
                _websocket.OnOpen += _websocket_OnOpen;
                _websocket.OnError += _websocket_OnError;
                _websocket.OnMessage += _websocket_OnMessage;
                _websocket.OnClose += _websocket_OnClose;
            }
            Connect();
        }

        /// <summary>
        /// The connect call runs on its own thread while this thread waits up to 60 seconds. The
        /// signal is set only when the connect call returns without throwing, so a thrown connect
        /// also ends in the timeout path. Callers reach this method while holding _semaphore, so
        /// the wait blocks other adds and removes.
        /// </summary>
        private void Connect()
        {
            SetConnectionState(RobApi2ConnectionState.WebsocketConnecting);
            var cookie = _transport.GetCookiePair("ABBCX");
            lock (_lockObject)
            {
                // Copies the transport's named cookie pair, user and password onto the websocket
                // before connecting.
                _websocket.SetCookie(new WebSocketSharp.Net.Cookie(cookie.Key, cookie.Value));
                _websocket.SetCredentials(_transport.User, _transport.Password, false);
            }

            AutoResetEvent signal = new AutoResetEvent(false);

            Logger.LogDebugMessage("Subscription:Connect", "Trying To conenct");
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    _websocket.Connect();
                    Logger.LogDebugMessage("Subscription:Connect", "CONNECTED");
                    signal.Set();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            })
            { Name = "WebSocketConnect" };

            t.Start();

            if (signal.WaitOne(60000, false) == false)
            {
                Log.Msg(Log.Severity.Error, "Subscription", "Connect:TIMEOUT");
                // After a timeout, the handlers are detached and the field cleared so a later
                // AddSubscription builds a fresh websocket.
                t.Abort();

                _websocket.OnOpen -= _websocket_OnOpen;
                _websocket.OnError -= _websocket_OnError;
                _websocket.OnMessage -= _websocket_OnMessage;
                _websocket.OnClose -= _websocket_OnClose;
                _websocket.Log.Output = null;
                _websocket = null;

                SetConnectionState(RobApi2ConnectionState.WebsocketErrorClosed);
            }
        }

        /// <summary>
        /// Returns at once while the websocket is alive. Otherwise it snapshots one re-add action
        /// per registered subscription, clears the group and replays the actions. The first replay
        /// finds no group, so it posts a new group and opens a websocket, and the rest are PUT into
        /// that group. It always returns true, but exceptions from AddSubscription propagate to the
        /// caller.
        /// </summary>
        internal bool Reconnect()
        {
            Log.Msg(Log.Severity.Error, "Subscription", "Reconnect");
            lock (_semaphore)
            {
                if (_websocket != null && _websocket.IsAlive)
                {
                    return true;
                }

                var addsubscription = new List<Action>();

                lock(_httpEventSubscriptions)
                {
                    foreach (var eventSubscription in _httpEventSubscriptions)
                    {
                        addsubscription.Add(new Action(() =>
                        {
                            AddSubscription(eventSubscription);
                        }));
                    }
                }

                // This must happen before the replay, or the first re-add would PUT into the old
                // group instead of creating a new one.
                _subscriptionGroup = null;

                foreach (var item in addsubscription)
                {
                    item.Invoke();
                }

                return true;
            }
        }

        /// <summary>
        /// Asks GET /subscription for the group and accepts it only if it is non-empty and all
        /// digits. For example, a body containing "/poll/12" yields "12", which is stored; "12a" is
        /// rejected and the method returns false.
        /// </summary>
        private bool GetSubscriptionGroup()
        {
            using (TransportResult responseMessage = _transport.Get("/subscription"))
            {
                if (responseMessage.IsSuccessStatusCode)
                {
                    try
                    {
                        string subGroup = ParseSubscriptionGroupOld(responseMessage.ReadContent());
                        bool isNumber = subGroup.Length > 0;
                        for (int i = 0; i < subGroup.Length; i++)
                        {
                            isNumber = isNumber && Char.IsDigit(subGroup[i]);
                        }
                        if (isNumber)
                        {
                            _subscriptionGroup = subGroup;

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Detaches all handlers and clears the field, so the next AddSubscription creates a new
        /// group and a new websocket.
        /// </summary>
        private void _websocket_OnClose(object sender, CloseEventArgs e)
        {
            lock (_lockObject)
            {
                Logger.LogDebugMessage(" Subscription_websocket_OnClose", string.Format("Code: {0}, Reason: {1}, WasClean: {2}.", e.Code, e.Reason != null ? e.Reason : "null", e.WasClean));
                Log.Msg(Log.Severity.Error, "Subscription", "websocket_OnClose:Cleanup.");

                // The group is cleared before the code check below, so the "_subscriptionGroup ==
                // null" test there is always true. The outcome depends only on the close code.
                _subscriptionGroup = null;

                if (_websocket != null)
                {
                    _websocket.OnOpen -= _websocket_OnOpen;
                    _websocket.OnError -= _websocket_OnError;
                    _websocket.OnMessage -= _websocket_OnMessage;
                    _websocket.OnClose -= _websocket_OnClose;
                    _websocket.Log.Output = null;

                    _websocket = null;
                }

                // 1000 is a normal closure and 1005 means no status code was received, both as
                // defined for websockets. Any other code logs the transport out and reports
                // WebsocketErrorClosed.
                if ((e.Code == 1000 || e.Code == 1005) && _subscriptionGroup == null)
                {
                    SetConnectionState(RobApi2ConnectionState.WebsocketClosed);
                }
                else
                {
                    _transport.Logout();
                    SetConnectionState(RobApi2ConnectionState.WebsocketErrorClosed);
                }
            }
        }

        private void _websocket_OnMessage(object sender, MessageEventArgs e)
        {
            // The timer is re-armed for every message, including non-text ones, before any
            // parsing.
            _keepAliveTimer.Change(_timeoutInMilliseconds, Timeout.Infinite);
            if (e != null && e.IsText)
            {
                try
                {
                    AppState appState = XHTMLAppStateParser.ToAppState(e.Data);
                    // Every received payload is also written to the log at error severity.
                    Log.Msg(Log.Severity.Error, e.Data);
                    UnpackSubscription(appState);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
        }

        /// <summary>
        /// The Error state is stored without being raised. Because the state is no longer
        /// WebsocketOpen, later removals only drop subscriptions locally.
        /// </summary>
        private void _websocket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            SetConnectionState(RobApi2ConnectionState.Error);
            if (e.Message != null)
            {
                Logger.LogDebugMessage(" Subscription_websocket_OnError", e.Message);
            }
            _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void _websocket_OnOpen(object sender, EventArgs e)
        {
            Logger.LogDebugMessage("Subscription _websocket_OnOpen", e.ToString());
            SetConnectionState(RobApi2ConnectionState.WebsocketOpen);
            _keepAliveTimer.Change(_timeoutInMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Every handler receives every AppState, whatever its URL. One handler's exception is
        /// logged without stopping the others. This runs under the list lock, so other threads that
        /// add or remove wait until all handlers return.
        /// </summary>
        private void UnpackSubscription(AppState appState)
        {
            lock (_httpEventSubscriptions)
            {
                foreach (var subscription in _httpEventSubscriptions)
                {
                    try
                    {
                        subscription.Handler(appState);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                }
            }
        }

        private void KeepAliveTimerCallback(object state)
        {
            // Read once, so a close that clears the field in between cannot null it.
            var websocket = _websocket;
            if (websocket != null)
            {
                // The value is discarded; only the liveness check WebSocketSharp performs on this
                // read matters. The one-shot timer is re-armed while a websocket exists and stops
                // once the field is null.
                _ = websocket.IsAlive;
                _keepAliveTimer.Change(_timeoutInMilliseconds, Timeout.Infinite);
                return;
            }
            _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// POSTs a one-resource form (the subscription URL with priority field "1") to create the
        /// group. The group id is parsed from the response body. Only when that body parses to a
        /// ResourceState is the group stored, the subscription registered and its initial state
        /// delivered synchronously. A non-success status throws, and that exception is logged and
        /// rethrown. A WebException instead feeds the error body to this subscription's handler and
        /// returns false.
        /// </summary>
        private bool InitialSubscribe(HttpEventSubscription httpEventSubscription)
        {
            try
            {
                var formData = new Dictionary<string, string>();
                formData.Add("resources", "1");
                formData.Add("1", httpEventSubscription.Url);
                formData.Add("1-p", "1");

                using (TransportResult responseMessage = _transport.Post(string.Format("http://{0}/subscription", _transport.HostId), formData))
                {
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        throw new RobApi2Exception("Not possible to setup subscription");
                    }

                    AppState appState = responseMessage.ResultToAppState();
                    var resourceState = appState.State as ResourceState;
                    if (resourceState != null)
                    {
                        _subscriptionGroup = ParseSubscriptionGroupOld(responseMessage.ReadContent());
                        httpEventSubscription.SetSubscriptionGroup(_subscriptionGroup);
                        Logger.LogMessage(Severity.Info, this.GetType().Name + " ,InitialSubscrbe(...)", string.Format(", Added: '{0}' to group {1}.", httpEventSubscription.Url, _subscriptionGroup));
                        AddToSubscriptionList(httpEventSubscription);
                        UnpackSubscription(appState);
                    }

                    return responseMessage.IsSuccessStatusCode;
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response;
                try
                {
                    var httpResponse = (HttpWebResponse)response;
                    using (var data = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(data);
                        string text = reader.ReadToEnd();
                        httpEventSubscription.Handler(XHTMLAppStateParser.ToAppState(text));
                    }
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }

            return false;
        }

        /// <summary>
        /// Takes the text after the first "/poll/" up to the next double quote, or up to a single
        /// quote if no double quote follows. For example, href="/poll/7" gives "7". If neither
        /// quote follows, Substring receives a negative length and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string ParseSubscriptionGroupOld(string locationHeader)
        {
            int indexStart = locationHeader.IndexOf("/poll/") + "/poll/".Length;
            int indexEnd = locationHeader.IndexOf("\"", indexStart);
            if (indexEnd == -1)
            {
                indexEnd = locationHeader.IndexOf("'", indexStart);
            }
            string group = locationHeader.Substring(indexStart, indexEnd - indexStart);
            Logger.LogMessage(Severity.Info, this.GetType().Name + " ,ParseSubscriptionGroup(...)", " Group = " + group);
            return group;
        }

        /// <summary>
        /// Takes everything after "/poll/" in the href of the "events" link, so "/poll/7" gives
        /// "7". A missing link throws.
        /// </summary>
        private string ParseSubscriptionGroup(ResourceState resourceState)
        {
            Link link = resourceState.GetLink("events");
            if (link == null)
            {
                throw new NullReferenceException("events links missing");
            }
            string locationHeader = link.Href;
            int indexStart = locationHeader.IndexOf("/poll/") + "/poll/".Length;

            string group = locationHeader.Substring(indexStart, locationHeader.Length - indexStart);
            Logger.LogMessage(Severity.Info, this.GetType().Name + " ,ParseSubscriptionGroup(...)", " Group = " + group);
            return group;
        }

        /// <summary>
        /// With no group, the websocket poll is opened after the initial subscribe, whatever that
        /// subscribe returned. With a group, the subscription is PUT into it. Exceptions are logged
        /// and rethrown.
        /// </summary>
        internal bool AddSubscription(HttpEventSubscription httpEventSubscription)
        {
            try
            {
                var result = false;
                lock(_semaphore)
                {
                    if (string.IsNullOrEmpty(_subscriptionGroup))
                    {
                        result = InitialSubscribe(httpEventSubscription);
                        InitWebsocketPoll();
                    }
                    else
                    {
                        result = AddToSubscriptionGroup(httpEventSubscription);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Duplicates are skipped by List.Contains, so re-adding the same subscription, as
        /// Reconnect does, keeps a single entry.
        /// </summary>
        private void AddToSubscriptionList(HttpEventSubscription httpEventSubscription)
        {
            lock (_httpEventSubscriptions)
            {
                if (!_httpEventSubscriptions.Contains(httpEventSubscription))
                {
                    _httpEventSubscriptions.Add(httpEventSubscription);
                }
            }
        }

        internal bool RemoveSubscription(HttpEventSubscription httpEventSubscription)
        {
            try
            {
                lock(_semaphore)
                {
                    return DeleteFromSubscriptionGroup(httpEventSubscription);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Sets the current group on the subscription, then PUTs the same one-resource form to the
        /// group URL. The subscription is registered before the body is parsed. The initial state
        /// is delivered on the thread pool, so it may arrive after this method returns. A response
        /// without a body returns true.
        /// </summary>
        private bool AddToSubscriptionGroup(HttpEventSubscription httpEventSubscription)
        {
            try
            {

                httpEventSubscription.SetSubscriptionGroup(_subscriptionGroup);

                var formData = new Dictionary<string, string>();
                formData.Add("resources", "1");
                formData.Add("1", httpEventSubscription.Url);
                formData.Add("1-p", "1");

                using (TransportResult responseMessage = _transport.Put(GetGroupUrl(), formData))
                {
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        throw new RobApi2Exception("Not possible to setup subscription");
                    }

                    AddToSubscriptionList(httpEventSubscription);
                    var appstate = responseMessage.ResultToAppState();

                    if (appstate == null)
                    {
                        return true;
                    }

                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            UnpackSubscription(appstate);
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    });

                    return responseMessage.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Unless the websocket is open, the subscription is only removed from the local list and
        /// the method returns true. Otherwise it DELETEs the group URL joined with the subscription
        /// URL. The local entry is dropped whenever a response object comes back, whatever its
        /// status code.
        /// </summary>
        private bool DeleteFromSubscriptionGroup(HttpEventSubscription httpEventSubscription)
        {
            if(_connectionState != RobApi2ConnectionState.WebsocketOpen)
            {
                lock(_httpEventSubscriptions)
                {
                    if (_httpEventSubscriptions.Contains(httpEventSubscription))
                    {
                        _httpEventSubscriptions.Remove(httpEventSubscription);
                    }
                }

                return true;
            }

            try
            {
                var url = GetGroupUrl() + httpEventSubscription.Url;
                using (var response = _transport.Delete(url))
                {
                    if (response != null)
                    {
                        lock (_httpEventSubscriptions)
                        {
                            _httpEventSubscriptions.Remove(httpEventSubscription);
                        }
                    }
                    return (response != null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        private string GetGroupUrl()
        {
            return string.Format("http://{0}/subscription/{1}", _transport.HostId, _subscriptionGroup);
        }

        /// <summary>
        /// Repeating the current state does nothing. The event is raised on the calling thread,
        /// which for a close is inside _lockObject.
        /// </summary>
        private void SetConnectionState(RobApi2ConnectionState robApi2ConnectionState)
        {
            if (_connectionState == robApi2ConnectionState)
            {
                return;
            }
            _connectionState = robApi2ConnectionState;

            if(_connectionState == RobApi2ConnectionState.Error) { return; }

            if (ConnectionChanged != null)
            {
                ConnectionChanged(this, new ConnectionChangedEventArgs(_connectionState));
            }
        }

        /// <summary>
        /// Only the first call does any work. It disposes the timer, empties the handler list and
        /// closes the websocket.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_keepAliveTimer != null)
                    {
                        _keepAliveTimer.Dispose();
                        _keepAliveTimer = null;
                    }
                    if (_httpEventSubscriptions != null)
                    {
                        lock (_httpEventSubscriptions)
                        {
                            _httpEventSubscriptions.Clear();
                        }
                    }
                    Close();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reads the count under the list lock.
        /// </summary>
        internal bool HaveSubscriptions()
        {
            bool value;
            lock (_httpEventSubscriptions)
            {
                value = _httpEventSubscriptions.Count > 0;
            }
            return value;
        }

        /// <summary>
        /// Handlers are detached before the websocket is closed, so the close handler does not run
        /// for this close. No logout happens, and the state goes straight to WebsocketClosed. The
        /// empty group makes the next AddSubscription create a new one.
        /// </summary>
        internal void Close()
        {
            Log.Msg(Log.Severity.Error, "Subscription", "Close");

            if (_websocket != null)
            {
                _websocket.OnOpen -= _websocket_OnOpen;
                _websocket.OnError -= _websocket_OnError;
                _websocket.OnMessage -= _websocket_OnMessage;
                _websocket.OnClose -= _websocket_OnClose;
                _websocket.Log.Output = null;
                _websocket.Close();
                _websocket = null;
            }
            _subscriptionGroup = string.Empty;

            SetConnectionState(RobApi2ConnectionState.WebsocketClosed);
        }
    }

}
