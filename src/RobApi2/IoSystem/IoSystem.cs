/*
 * Represents one controller I/O signal read from a RobApi2 resource and keeps its value current.
 * Once a subscription has delivered a first value, reads come from a cache; otherwise they come
 * from a GET of the resource. Subscription events are parsed on the thread pool and numbered, so
 * an older event cannot overwrite a newer one, and then they raise Changed. Writing a value posts
 * the resource's "set" form. Signals compare by name, which lets lists of them be sorted.
 */
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.IoSystem
{
    public sealed class IoSignal : ResourceBase<IoSignalChangedEventArgs>, IComparable
    {
        private DRAVEVIO.Robotics.RobApi2.Parser.Resource _resource;
        private string _value;
        private object _lock = new object();

        public event EventHandler<IoSignalChangedEventArgs> Changed
        {
            add { AddHandlerToChangedEvent(value); }
            remove { RemoveHandlerToChangedEvent(value); }
        }

        internal IoSignal(RwsTransport transport, DRAVEVIO.Robotics.RobApi2.Parser.Resource resource) : base(transport)
        {
            _resource = resource;
            // Only the plain and the "-li" signal type names are accepted; any other type throws
            // before a property is read.
            if (!((resource.TypeName == "ios-signal") || (resource.TypeName == "ios-signal-li")))
            {
                throw new RobApi2ClassException("Wrong type, expected ios-signal but found {0}", resource.TypeName);
            }

            Name = resource["name"];
            // Seeds the cache from the listing. If a later GET finds no matching resource,
            // UpdateValue returns this value.
            _value = resource["lvalue"];
            State = resource["lstate"];
            Type = resource["type"];
        }

        public string Name { get; private set; }
        public string Type { get; private set; }
        public string State { get; private set; }
        public string Value
        {
            get
            {
                // Until a subscription event has arrived, even a subscribed signal goes to the
                // controller on every read.
                if (IsSubscribed() && HasInitialValue())
                {
                    return _value;
                }
                return UpdateValue();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Fetches the resource state and takes "lvalue" from the entry whose self link is this
        /// signal's. The cache is replaced only when that entry is found.
        /// </summary>
        string UpdateValue()
        {
            var app = GetAppState();

            var state = app.State as ResourceState;

            var resource = state.GetResourceBySelf(GetSelfLink());

            if (resource != null)
            {
                _value = resource.GetResourceProperty("lvalue").Value;
            }

            return _value;
        }

        protected override void SubscriptionCallBack(AppState data)
        {
            var resourceState = data.State as ResourceState;

            var resources = GetResourcesList(resourceState);

            // Events that contain no signal state change are ignored; only an event that holds
            // this signal sets the initial value flag.
            if (resources.Count() > 0)
            {
                Logger.LogDebugMessage("SubscriptionCallBack", String.Format(" {0} -> {1}", this.GetType().Name, resources.Count()));

                // Parsing and handlers run on the thread pool so the subscription thread is not
                // blocked; errors are only logged. An event that a later one has overtaken is
                // dropped, so the last value the controller sent stays.
                long eventNumber = NextEventNumber();
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var resource = resourceState.GetResourceBySelf(GetSelfLink());

                        if (resource != null)
                        {
                            lock (_lock)
                            {
                                if (!IsNewestEvent(eventNumber))
                                {
                                    return;
                                }
                                _value = resource.GetResourceProperty("lvalue").Value;
                                SetInitialValueFlag();
                                FireChangedEvent();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                });
            }
        }

        /// <summary>
        /// Reads Value, so a subscribed signal with an initial value reports the cache the callback
        /// just stored. Any other signal triggers a GET.
        /// </summary>
        protected override IoSignalChangedEventArgs GetEventArgs()
        {
            return new IoSignalChangedEventArgs(this.Value);
        }

        protected override string GetUrl()
        {
            return _resource.Self.Href;
        }

        private IEnumerable<DRAVEVIO.Robotics.RobApi2.Parser.Resource> GetResourcesList(ResourceState resourceState)
        {
            // Keeps only signal state events, compared ignoring case. The query is deferred, so it
            // runs again on each enumeration.
            return resourceState.Resources.Where(r => r.TypeName.Equals("ios-signalstate-ev", StringComparison
                            .OrdinalIgnoreCase));
        }

        /// <summary>
        /// Writes the new value together with lstate "unblock". For example, value "1" posts
        /// lvalue=1 and lstate=unblock to the form's action.
        /// </summary>
        private void SetValue(string value)
        {
            var form = GetFormByName("set");

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("lvalue", value);
            parameters.Add("lstate", "unblock");

            using (Transport.Post(form.Action, parameters))
            {
                // A subscribed signal leaves its cache to the next subscription event. An
                // unsubscribed one stores the written value, which the next read replaces with
                // what the controller reports.
                if (!IsSubscribed())
                {
                    _value = value;
                }
            }
        }

        /// <summary>
        /// Uses string.CompareTo on the names, which is culture-sensitive. An argument of any other
        /// type, including null, throws ArgumentException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj is IoSignal)
            {
                return this.Name.CompareTo((obj as IoSignal).Name);
            }

            throw new ArgumentException("Object is not a " + GetType().Name);
        }
    }

    /// <summary>
    /// Carries the signal value read when the change was raised.
    /// </summary>
    public class IoSignalChangedEventArgs : EventArgs
    {
        private string _value;

        public IoSignalChangedEventArgs(string value)
        {
            this._value = value;
        }

        public string Value
        {
            get { return _value; }
        }
    }
}
