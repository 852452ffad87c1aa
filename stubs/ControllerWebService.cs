// Stand-in for the controller's web service (a device, not here): the XHTML resources and the
// change websocket that src/RobApi2 reads (signals, RAPID execution, paint state, commands,
// mastership, users, subscriptions, /poll) on WebSocketSharp's HttpServer, bound to 127.0.0.1.
// Signals and RAPID execution are the stand-in controller's own; the paint state is what the
// caller sets. Commands and the cleaning device's actions are kept as they arrive, for the caller
// to read.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using RapidState = DRAVEVIO.Robotics.Paint.Controller.IRC5.Rapid.ExecutionState;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5
{
    /// <summary>
    /// A command or a cleaning-device action as the web service received it.
    /// </summary>
    public class ReceivedAction
    {
        internal ReceivedAction(string name, IList<string> arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        /// <summary>
        /// The command number, or the cleaning device's form name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The values of arg01, arg02, ... in order.
        /// </summary>
        public IList<string> Arguments { get; private set; }
    }

    public class ControllerWebService : IDisposable
    {
        /// <summary>
        /// The session cookie's name, the one src/RobApi2's Subscription.Connect asks for.
        /// </summary>
        private const string SessionCookie = "ABBCX";
        private const int PageSize = 20;
        private static readonly XNamespace X = "http://www.w3.org/1999/xhtml";
        private static readonly string[] RccForms = { "dock", "undock", "move_hammer", "clean_all", "clean_current", "clean_cancel", "calibrate", "clean_range" };
        private static readonly string[] Domains = { "cfg", "motion", "rapid" };

        private readonly Controller _controller;
        private readonly HttpServer _server;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();
        private readonly Dictionary<string, Session> _masters = new Dictionary<string, Session>();
        private readonly Dictionary<int, KeyValuePair<int, string>> _commandResults = new Dictionary<int, KeyValuePair<int, string>>();
        private readonly List<Dictionary<string, string>> _results = new List<Dictionary<string, string>>();
        private readonly List<ReceivedAction> _commands = new List<ReceivedAction>();
        private readonly List<ReceivedAction> _rccActions = new List<ReceivedAction>();
        private readonly HashSet<string> _refusedRccActions = new HashSet<string>();
        private List<Dictionary<string, string>> _cavities = new List<Dictionary<string, string>>();
        private List<Dictionary<string, string>> _queue = new List<Dictionary<string, string>>();
        private readonly Dictionary<string, string> _rcc = new Dictionary<string, string>
        {
            { "Calibrated", "0" }, { "InPosition", "0" }, { "MotorEnabled", "0" },
            { "ColorValve", "0" }, { "ActualPosition", "0" }, { "DockState", "undocked" }
        };
        private string _cycleState = "idle";
        private string _mcEngineState = "idle";
        private string _ipsAddress = "127.0.0.1";
        private int _nextGroup;
        private int _nextSerial;

        internal ControllerWebService(Controller controller)
        {
            _controller = controller;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new HttpServer(IPAddress.Loopback, Port);
            _server.Log.Output = (data, file) => { };
            // Requests are checked with Basic authentication against the passwords the
            // controller's user list gives; the controller's own web service asks for Digest
            // authentication.
            _server.AuthenticationSchemes = WebSocketSharp.Net.AuthenticationSchemes.Basic;
            _server.Realm = "controller";
            _server.UserCredentialsFinder = identity =>
            {
                string password = controller.UAS.PasswordOf(identity.Name);
                return password == null ? null : new WebSocketSharp.Net.NetworkCredential(identity.Name, password);
            };
            _server.OnGet += (s, e) => Serve(e, "GET");
            _server.OnPost += (s, e) => Serve(e, "POST");
            _server.OnPut += (s, e) => Serve(e, "PUT");
            _server.OnDelete += (s, e) => Serve(e, "DELETE");
            _server.AddWebSocketService<PollSocket>("/poll", () => new PollSocket(this));
            _server.Start();

            foreach (IOSystem.IOSignal signal in controller.IOSystem.Signals)
            {
                signal.ValueChanged += (sender, value) => Push(SignalUrl(sender.Name), new[] { SignalEvent(sender) });
            }
            if (controller.Rapid.DefaultTask != null)
            {
                controller.Rapid.DefaultTask.ExecutionStateChanged += (task, state) => Push("rw/rapid/execution", new[] { Execution("rap-ctrlexecstate-ev") });
            }
        }

        public int Port { get; private set; }

        #region State the caller sets

        public string CycleState
        {
            get { return _cycleState; }
            set { _cycleState = value; Push("rw/paint/cyclestate", Cyclestate()); }
        }

        public string McEngineState
        {
            get { return _mcEngineState; }
            set { _mcEngineState = value; Push("rw/paint/mcenginestate", McEnginestate()); }
        }

        /// <summary>
        /// Each cavity with its properties no, name, material, cleaned and sequence.
        /// </summary>
        public void SetCavities(params Dictionary<string, string>[] cavities)
        {
            _cavities = cavities.ToList();
            Push("rw/paint/cavity", Cavity());
        }

        /// <summary>
        /// Each queue entry with its properties id, protected, quantity, program_index,
        /// material_index, program_option_1..3 and material_option_1..3.
        /// </summary>
        public void SetQueue(params Dictionary<string, string>[] entries)
        {
            _queue = entries.ToList();
            Push("rw/paint/queue", Queue());
        }

        /// <summary>
        /// Sets one of the cleaning device's values (Calibrated, InPosition, MotorEnabled,
        /// ColorValve, ActualPosition, DockState).
        /// </summary>
        public void SetRcc(string name, string value)
        {
            lock (_lock)
            {
                _rcc[name] = value;
            }
            Push("rw/paint/rcc", Rcc());
        }

        /// <summary>
        /// While set, every request is answered 503 Service Unavailable.
        /// </summary>
        public bool NotWorking { get; set; }

        /// <summary>
        /// How long, in ms, a command's result comes after the answer to its send; a negative
        /// time makes the result come that long before the answer.
        /// </summary>
        public int CommandTime { get; set; } = 100;

        public string IpsAddress
        {
            get { return _ipsAddress; }
            set { _ipsAddress = value; }
        }

        /// <summary>
        /// The result and data that every later command of this number gets (otherwise 0).
        /// </summary>
        public void SetCommandResult(int number, int result, string data)
        {
            lock (_lock)
            {
                _commandResults[number] = new KeyValuePair<int, string>(result, data);
            }
        }

        public IList<ReceivedAction> Commands
        {
            get { lock (_lock) { return _commands.ToList(); } }
        }

        public IList<ReceivedAction> RccActions
        {
            get { lock (_lock) { return _rccActions.ToList(); } }
        }

        /// <summary>
        /// A refused action of the cleaning device is answered with 400 Bad Request.
        /// </summary>
        public void RefuseRccAction(string name)
        {
            lock (_lock)
            {
                _refusedRccActions.Add(name);
            }
        }

        #endregion

        #region Resources

        private class Res
        {
            public string Type;
            public string Title;
            public string Self;
            public IEnumerable<KeyValuePair<string, string>> Properties;
        }

        private static Res R(string type, string title, string self, IEnumerable<KeyValuePair<string, string>> properties)
        {
            return new Res { Type = type, Title = title, Self = self, Properties = properties };
        }

        private static KeyValuePair<string, string> P(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        private static string SignalUrl(string name)
        {
            return "rw/iosystem/signals/" + name;
        }

        private static string Text(double value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private Res Signal(IOSystem.IOSignal signal)
        {
            return R("ios-signal", signal.Name, "/" + SignalUrl(signal.Name), new[] { P("name", signal.Name), P("lvalue", Text(signal.Value)), P("lstate", "not simulated"), P("type", signal.Type ?? string.Empty) });
        }

        private Res SignalEvent(IOSystem.IOSignal signal)
        {
            return R("ios-signalstate-ev", signal.Name, "/" + SignalUrl(signal.Name), new[] { P("lvalue", Text(signal.Value)) });
        }

        private Res Execution(string type)
        {
            Rapid.Task task = _controller.Rapid.DefaultTask;
            string state = task != null && task.ExecutionState == RapidState.Running ? "running" : "stopped";
            return R(type, "execution", "/rw/rapid/execution", new[] { P("ctrlexecstate", state) });
        }

        private Res[] Cyclestate()
        {
            return new[] { R("cyclestate", "cyclestate", "/rw/paint/cyclestate", new[] { P("state", _cycleState) }) };
        }

        private Res[] McEnginestate()
        {
            return new[] { R("mcenginestate", "mcenginestate", "/rw/paint/mcenginestate", new[] { P("state", _mcEngineState) }) };
        }

        private Res[] Cavity()
        {
            List<Res> list = new List<Res> { R("cavity", "cavity", "/rw/paint/cavity", new KeyValuePair<string, string>[0]) };
            list.AddRange(_cavities.Select(c => R("cavity-no", "cavity-" + c["no"], "/rw/paint/cavity/" + c["no"], c)));
            return list.ToArray();
        }

        private Res[] Queue()
        {
            List<Res> list = new List<Res> { R("queue", "queue", "/rw/paint/queue", new[] { P("length", _queue.Count.ToString()) }) };
            list.AddRange(_queue.Select(q => R("queue-entry", "entry-" + q["id"], "/rw/paint/queue/" + q["id"], q)));
            return list.ToArray();
        }

        private Res[] Rcc()
        {
            lock (_lock)
            {
                return new[] { R("rcc_device", "rcc_device", "/rw/paint/rcc", _rcc.ToList()) };
            }
        }

        private Res CommandResult(Dictionary<string, string> result)
        {
            return R("commandresult-entry", "result-" + result["serial"], "/rw/paint/command/" + result["serial"], result);
        }

        private Res Mastership(string domain, Session receiver)
        {
            Session holder;
            lock (_lock)
            {
                _masters.TryGetValue(domain, out holder);
            }
            return R("msh-resource-value", domain, "/rw/mastership/" + domain, new[]
            {
                P("holdmastership", holder != null && holder == receiver ? "1" : "0"),
                P("uid", holder == null ? "-1" : holder.Uid.ToString()),
                P("location", holder == null ? string.Empty : holder.Location),
                P("alias", holder == null ? string.Empty : holder.User),
                P("application", string.Empty)
            });
        }

        /// <summary>
        /// The resources a subscriber of the URL gets at once, or null for an unknown URL.
        /// </summary>
        private IEnumerable<Res> Current(string url, Session session)
        {
            switch (url)
            {
                case "rw/paint/cyclestate": return Cyclestate();
                case "rw/rapid/execution": return new[] { Execution("rap-execution") };
                case "rw/paint/mcenginestate": return McEnginestate();
                case "rw/paint/cavity": return Cavity();
                case "rw/paint/queue": return Queue();
                case "rw/paint/rcc": return Rcc();
                case "rw/paint/ipsip": return new[] { R("ipsip", "ipsip", "/rw/paint/ipsip", new[] { P("address", _ipsAddress) }) };
                case "rw/paint/command": lock (_lock) { return _results.Select(CommandResult).ToList(); }
            }
            if (url.StartsWith("rw/mastership/") && Domains.Contains(url.Substring(14)))
            {
                return new[] { Mastership(url.Substring(14), session) };
            }
            if (url.StartsWith("rw/iosystem/signals/"))
            {
                IOSystem.IOSignal signal = _controller.IOSystem.GetSignal(url.Substring(20));
                return signal == null ? null : new[] { Signal(signal) };
            }
            return null;
        }

        private static string Page(string self, string action, string next, IEnumerable<Res> resources, IEnumerable<XElement> forms)
        {
            XElement div = new XElement(X + "div", new XAttribute("class", "state"));
            AddLink(div, self, "self");
            AddLink(div, action, "action");
            AddLink(div, next, "next");
            if (forms != null)
            {
                div.Add(forms);
            }
            if (resources != null)
            {
                div.Add(new XElement(X + "ul", resources.Select(r =>
                {
                    XElement li = new XElement(X + "li", new XAttribute("class", r.Type), new XAttribute("title", r.Title));
                    AddLink(li, r.Self, "self");
                    li.Add(r.Properties.Select(p => new XElement(X + "span", new XAttribute("class", p.Key), p.Value)));
                    return li;
                })));
            }
            return new XElement(X + "html", new XElement(X + "head", new XElement(X + "title", "controller")), new XElement(X + "body", div)).ToString(SaveOptions.DisableFormatting);
        }

        private static void AddLink(XElement element, string href, string rel)
        {
            if (href != null)
            {
                element.Add(new XElement(X + "a", new XAttribute("href", href), new XAttribute("rel", rel)));
            }
        }

        private static XElement Form(string id, string action, string field, string value)
        {
            XElement form = new XElement(X + "form", new XAttribute("id", id), new XAttribute("method", "post"), new XAttribute("action", action));
            if (field != null)
            {
                form.Add(new XElement(X + "input", new XAttribute("type", "hidden"), new XAttribute("name", field), new XAttribute("value", value)));
            }
            return form;
        }

        #endregion

        #region Requests

        private class Session
        {
            public string Id;
            public string User;
            public string Location;
            public uint Uid;
            public Group Group;
        }

        /// <summary>
        /// A subscription group: made by one session, whose websocket receives its events; events
        /// before the websocket is open wait for it.
        /// </summary>
        private class Group
        {
            public string Id;
            public Session Owner;
            public HashSet<string> Subscriptions = new HashSet<string>();
            public PollSocket Socket;
            public List<string> Pending = new List<string>();
        }

        private void Serve(HttpRequestEventArgs e, string method)
        {
            WebSocketSharp.Net.HttpListenerRequest request = e.Request;
            WebSocketSharp.Net.HttpListenerResponse response = e.Response;
            try
            {
                string raw = request.RawUrl;
                int q = raw.IndexOf('?');
                string path = (q < 0 ? raw : raw.Substring(0, q)).TrimStart('/');
                NameValueCollection query = ParseForm(q < 0 ? string.Empty : raw.Substring(q + 1));
                string action = query["action"];
                NameValueCollection form = new NameValueCollection();
                if (request.HasEntityBody)
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        form = ParseForm(reader.ReadToEnd());
                    }
                }
                Session session = SignIn(request, response, e.User.Identity.Name);
                Action after = null;
                int status = NotWorking ? 503 : 200;
                string body = NotWorking ? null : Route(method, path, action, query, form, session, ref status, ref after);
                response.StatusCode = status;
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    response.ContentType = "application/xhtml+xml; charset=utf-8";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
                after?.Invoke();
            }
            catch (Exception ex)
            {
                Logging.Log.Exception(ex);
                response.StatusCode = 500;
                response.Close();
            }
        }

        /// <summary>
        /// The session of the request's cookie, else a new one for the signed-in user.
        /// </summary>
        private Session SignIn(WebSocketSharp.Net.HttpListenerRequest request, WebSocketSharp.Net.HttpListenerResponse response, string user)
        {
            Session session = FindSession(request.Cookies);
            if (session != null)
            {
                return session;
            }
            session = new Session { Id = Guid.NewGuid().ToString("N"), User = user, Location = request.RemoteEndPoint.Address.ToString() };
            lock (_lock)
            {
                _sessions[session.Id] = session;
            }
            response.SetCookie(new WebSocketSharp.Net.Cookie(SessionCookie, session.Id, "/"));
            return session;
        }

        private Session FindSession(WebSocketSharp.Net.CookieCollection cookies)
        {
            WebSocketSharp.Net.Cookie cookie = cookies[SessionCookie];
            Session session = null;
            lock (_lock)
            {
                if (cookie != null)
                {
                    _sessions.TryGetValue(cookie.Value, out session);
                }
            }
            return session;
        }

        private static NameValueCollection ParseForm(string text)
        {
            NameValueCollection values = new NameValueCollection();
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                values[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
            }
            return values;
        }

        private string Route(string method, string path, string action, NameValueCollection query, NameValueCollection form, Session session, ref int status, ref Action after)
        {
            if (method == "GET" && path == string.Empty)
            {
                return Page("/", null, null, new Res[0], null);
            }
            if (method == "GET" && path == "logout")
            {
                lock (_lock)
                {
                    _sessions.Remove(session.Id);
                }
                return null;
            }
            if (method == "POST" && path == "users" && action == "impersonate")
            {
                session.Uid = uint.Parse(form["uid"]);
                return null;
            }
            if (method == "POST" && path == "subscription")
            {
                Group group = new Group { Owner = session };
                lock (_lock)
                {
                    group.Id = (++_nextGroup).ToString();
                    _groups[group.Id] = group;
                    session.Group = group;
                }
                status = 201;
                // Only form field 1 is subscribed and no priority is read; the controller's web
                // service subscribes every resource numbered in the request, each with its own
                // priority field.
                return Subscribe(group, form["1"]);
            }
            Group target = path.StartsWith("subscription/") ? FindGroup(path.Substring(13).Split('/')[0]) : null;
            if (method == "PUT" && target != null)
            {
                return Subscribe(target, form["1"]);
            }
            if (method == "DELETE" && target != null)
            {
                lock (_lock)
                {
                    target.Subscriptions.Remove(path.Substring(13 + target.Id.Length).TrimStart('/'));
                }
                return null;
            }
            if (method == "GET" && action == "show")
            {
                return Forms(path);
            }
            if (method == "GET" && path == "rw/iosystem/signals")
            {
                int start = int.Parse(query["start"] ?? "0");
                IList<IOSystem.IOSignal> signals = _controller.IOSystem.Signals;
                string next = start + PageSize < signals.Count ? "rw/iosystem/signals?start=" + (start + PageSize) : null;
                return Page("/rw/iosystem/signals", null, next, signals.Skip(start).Take(PageSize).Select(Signal), null);
            }
            if (method == "GET" && path == "rw/mastership")
            {
                return Page("/rw/mastership", null, null, Domains.Select(d => R("msh-resource", d, "/rw/mastership/" + d, new KeyValuePair<string, string>[0])), null);
            }
            if (method == "GET")
            {
                IEnumerable<Res> resources = Current(path, session);
                if (resources != null)
                {
                    return Page("/" + path, "/" + path + "?action=show", null, resources, null);
                }
            }
            if (method == "POST" && path.StartsWith("rw/iosystem/signals/") && action == "set")
            {
                IOSystem.IOSignal signal = _controller.IOSystem.GetSignal(path.Substring(20));
                if (signal != null)
                {
                    signal.Value = double.Parse(form["lvalue"], System.Globalization.CultureInfo.InvariantCulture);
                    return null;
                }
            }
            if (method == "POST" && path.StartsWith("rw/mastership/") && Domains.Contains(path.Substring(14)))
            {
                return RequestOrRelease(path.Substring(14), action, session, ref status, ref after);
            }
            if (method == "PUT" && path == "rw/paint/command" && action == "send")
            {
                return Send(form, ref after);
            }
            if (method == "PUT" && path == "rw/paint/rcc" && RccForms.Contains(action))
            {
                lock (_lock)
                {
                    _rccActions.Add(new ReceivedAction(action, Arguments(form)));
                    if (_refusedRccActions.Contains(action))
                    {
                        status = 400;
                    }
                }
                return null;
            }
            // Every method and path not matched above gets 404 here, while the controller's own
            // web service offers many more resources than these.
            status = 404;
            return null;
        }

        private static List<string> Arguments(NameValueCollection form)
        {
            return Enumerable.Range(1, 10).Select(i => form["arg" + i.ToString("00")]).TakeWhile(v => v != null).ToList();
        }

        private Group FindGroup(string id)
        {
            Group group;
            lock (_lock)
            {
                _groups.TryGetValue(id, out group);
            }
            return group;
        }

        private string Subscribe(Group group, string url)
        {
            string key = url.TrimStart('/');
            IEnumerable<Res> resources = Current(key, group.Owner) ?? new Res[0];
            lock (_lock)
            {
                group.Subscriptions.Add(key);
            }
            XElement link = new XElement(X + "a", new XAttribute("href", "/poll/" + group.Id), new XAttribute("rel", "group"));
            return Page("/subscription/" + group.Id, null, null, resources, new[] { link });
        }

        private string Forms(string path)
        {
            List<XElement> forms = new List<XElement> { Form("subscribe", "/subscription", "1", "/" + path) };
            if (path.StartsWith("rw/iosystem/signals/"))
            {
                forms.Add(Form("set", "/" + path + "?action=set", null, null));
            }
            if (path == "rw/paint/rcc")
            {
                forms.AddRange(RccForms.Select(f => Form(f, "/rw/paint/rcc?action=" + f, null, null)));
            }
            return Page("/" + path + "?action=show", null, null, null, forms);
        }

        private string RequestOrRelease(string domain, string action, Session session, ref int status, ref Action after)
        {
            lock (_lock)
            {
                Session holder;
                _masters.TryGetValue(domain, out holder);
                if (holder != null && holder != session)
                {
                    status = 409;
                    return null;
                }
                if (action == "request")
                {
                    _masters[domain] = session;
                }
                else if (action == "release")
                {
                    _masters.Remove(domain);
                }
                else
                {
                    status = 400;
                    return null;
                }
            }
            after = () => PushEach("rw/mastership/" + domain, s => new[] { Mastership(domain, s) });
            return null;
        }

        /// <summary>
        /// Keeps the command and answers its serial; CommandTime after that answer is out (or before
        /// it), adds the command's result to the list and pushes it.
        /// </summary>
        private string Send(NameValueCollection form, ref Action after)
        {
            int number = int.Parse(form["number"]);
            Dictionary<string, string> result;
            lock (_lock)
            {
                _commands.Add(new ReceivedAction(number.ToString(), Arguments(form)));
                KeyValuePair<int, string> set;
                if (!_commandResults.TryGetValue(number, out set))
                {
                    set = new KeyValuePair<int, string>(0, string.Empty);
                }
                result = new Dictionary<string, string> { { "serial", (++_nextSerial).ToString() }, { "result", set.Key.ToString() }, { "data", set.Value ?? string.Empty } };
            }
            // The controller takes a moment to carry a command out; its result comes after the
            // answer, once the client can be waiting for it, or before it for a negative time.
            int time = CommandTime;
            Action report = () =>
            {
                lock (_lock)
                {
                    _results.Add(result);
                    if (_results.Count > PageSize)
                    {
                        _results.RemoveAt(0);
                    }
                }
                Push("rw/paint/command", new[] { CommandResult(result) });
            };
            if (time < 0)
            {
                report();
                System.Threading.Thread.Sleep(-time);
            }
            else
            {
                after = () => System.Threading.Tasks.Task.Delay(time).ContinueWith(_ => report());
            }
            return Page("/rw/paint/command", null, null, new[] { R("paint-command-serial", "serial", "/rw/paint/command", new[] { P("serial", result["serial"]) }) }, null);
        }

        #endregion

        #region Subscriptions

        private void Push(string url, IEnumerable<Res> resources)
        {
            PushEach(url, s => resources);
        }

        /// <summary>
        /// Sends the changed resources to every group that holds the URL.
        /// </summary>
        private void PushEach(string url, Func<Session, IEnumerable<Res>> resources)
        {
            lock (_lock)
            {
                foreach (Group group in _groups.Values.Where(g => g.Subscriptions.Contains(url)))
                {
                    string message = Page("/poll/" + group.Id, null, null, resources(group.Owner), null);
                    if (group.Socket == null)
                    {
                        group.Pending.Add(message);
                    }
                    else
                    {
                        group.Socket.SendText(message);
                    }
                }
            }
        }

        private void Open(Group group, PollSocket socket)
        {
            lock (_lock)
            {
                group.Socket = socket;
                group.Pending.ForEach(socket.SendText);
                group.Pending.Clear();
            }
        }

        private class PollSocket : WebSocketBehavior
        {
            private readonly ControllerWebService _service;

            public PollSocket(ControllerWebService service)
            {
                _service = service;
                Protocol = "robapi2_subscription";
            }

            internal void SendText(string text)
            {
                if (State == WebSocketState.Open)
                {
                    Send(text);
                }
            }

            protected override void OnOpen()
            {
                Session session = _service.FindSession(Context.CookieCollection);
                if (session == null || session.Group == null)
                {
                    Context.WebSocket.Close(CloseStatusCode.PolicyViolation, "no subscription group");
                    return;
                }
                _service.Open(session.Group, this);
            }
        }

        #endregion

        public void Dispose()
        {
            _server.Stop();
        }
    }
}
