/*
 * Reads the controller's mastership resources and lets callers watch, request and release each
 * one. MastershipDomain fetches the "/rw/mastership" listing once through a Lazy and builds one
 * MastershipResource per entry; Rapid picks the entry named "rapid". Each MastershipResource keeps
 * the holder's values in string fields with defaults. It updates them from subscription events on
 * the thread pool under a lock and ignores events that a newer one has overtaken. Request and
 * Release post an action to the resource's URL and set the cached hold flag immediately on
 * success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Threading;


namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Mastership
{
    public class MastershipDomain
    {
        /// <summary>
        /// After a successful fetch, every access returns the same list. With PublicationOnly,
        /// threads that race on the first access may each run the fetch, and the first result
        /// stored is the one all of them get.
        /// </summary>
        readonly Lazy<IEnumerable<MastershipResource>> _mastershipResources;
        RwsTransport _transport;


        internal MastershipDomain(RwsTransport transport)
        {
            _transport = transport;

            // A failed fetch is not cached, so the next access tries again.
            _mastershipResources = new Lazy<IEnumerable<MastershipResource>>(SetupMastershipResource, LazyThreadSafetyMode.PublicationOnly);
        }


        IEnumerable<MastershipResource> SetupMastershipResource()
        {
            try
            {
                List<MastershipResource> mastershipResources = new List<MastershipResource>();

                AppState appState = null;

                try
                {
                    // A failing GET is logged through Log here, and again through the RobApi2
                    // Logger by the outer handler, before it reaches the caller.
                    appState = _transport.GetAppState("/rw/mastership");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }

                // A null state, or a state that is not a ResourceState, yields an empty list,
                // which Lazy then caches like any other result.
                if (appState != null)
                {
                    var resourceState = appState.State as ResourceState;

                    if (resourceState != null)
                    {
                        foreach (var resource in resourceState.Resources)
                        {
                            mastershipResources.Add(new MastershipResource(_transport, resource));
                        }
                    }
                }

                return mastershipResources.ToList();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        internal IEnumerable<MastershipResource> MastershipResources
        {
            get { return _mastershipResources.Value; }
        }

        internal MastershipResource Rapid
        {
            get
            {
                // Returns the first entry named "rapid" ignoring case, or null if the listing has
                // none. Reading it triggers the fetch if that has not run yet.
                return MastershipResources.FirstOrDefault(x => x.Name.Equals("rapid", StringComparison.InvariantCultureIgnoreCase));
            }
        }
    }


    /// <summary>
    /// Carries a set of mastership resources.
    /// </summary>
    class MastershipEventArgs : EventArgs
    {
        internal IEnumerable<MastershipResource> Resource { get; private set; }


        internal MastershipEventArgs(IEnumerable<MastershipResource> mastershipResources)
        {
            this.Resource = mastershipResources;
        }
    }


    /// <summary>
    /// Carries the one resource whose values changed.
    /// </summary>
    class MastershipResourceEventArgs : EventArgs
    {
        internal MastershipResource MastershipResource { get; private set; }


        internal MastershipResourceEventArgs(MastershipResource mastershipResource)
        {
            this.MastershipResource = mastershipResource;
        }
    }


    /// <summary>
    /// Represents one mastership domain on the controller. Its name comes from the listing entry.
    /// Its holder values come only from subscription events or from a successful Request or
    /// Release.
    /// </summary>
    sealed class MastershipResource : ResourceBase<MastershipResourceEventArgs>
    {
        private DRAVEVIO.Robotics.RobApi2.Parser.Resource _resource;
        /// <summary>
        /// Loaded on the first event add or remove. With PublicationOnly, threads that race on it
        /// may each fetch it, and the first stored result wins.
        /// </summary>
        private Lazy<ResourceState> _resourceState;
        private object _lock = new object();


        public event EventHandler<MastershipResourceEventArgs> Changed
        {
            add 
            {
                // The GET must succeed before the handler is registered. If it throws, the
                // exception reaches the subscriber and the handler list stays as it was.
                _ = _resourceState.Value;
                base.AddHandlerToChangedEvent(value); 
            }
            remove 
            {
                _ = _resourceState.Value;
                base.RemoveHandlerToChangedEvent(value); 
            }
        }


        /// <summary>
        /// These defaults match what the callback writes when an event lacks a property. Before any
        /// event, Holdmastership is false, Uid is -1 and the text values are empty.
        /// </summary>
        string _instanceName = String.Empty;
        string _holdmastershipValue = "0";
        string _uidValue = "-1";
        string _locationValue = String.Empty;
        string _aliasValue = String.Empty;
        string _applicationValue = String.Empty;


        internal MastershipResource(RwsTransport transport, DRAVEVIO.Robotics.RobApi2.Parser.Resource resource) 
            : base(transport)
        {
            _resource = resource;

            _instanceName = _resource.InstanceName;

            _resourceState = new Lazy<ResourceState>(SetupResourceState, LazyThreadSafetyMode.PublicationOnly);
        }


        public string Name
        {
            get { return _instanceName; }
        }


        public bool Holdmastership
        {
            get
            {
                try
                {
                    // Only the exact string "1" counts as holding; any other value, including "0"
                    // or "true", reads as false.
                    return _holdmastershipValue == "1";
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }
        }


        public int Uid
        {
            get
            {
                try
                {
                    // The default "-1" gives -1. A value that is not a whole number in Int32
                    // range, such as "abc", makes Parse throw, and the exception is logged and
                    // rethrown on each read.
                    return Int32.Parse(_uidValue);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Like Alias and Application, returns the value the last applied event carried. It is an
        /// empty string before the first event or when that event lacked the property.
        /// </summary>
        public string Location
        {
            get
            {
                try
                {
                    return _locationValue;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }
        }


        public string Alias
        {
            get
            {
                try
                {
                    return _aliasValue;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }
        }


        public string Application
        {
            get
            {
                try
                {
                    return _applicationValue;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Any GET failure is logged and rethrown; Lazy does not cache it, so the next event add or
        /// remove tries again.
        /// </summary>
        ResourceState SetupResourceState()
        {
            try
            {
                AppState appState = base.GetAppState();

                return appState.State as ResourceState;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }


        protected override void SubscriptionCallBack(AppState data)
        {
            ResourceState resourceState = data.State as ResourceState;

            // The values are read from the first mastership value in the event.
            var mastershipResource = resourceState.Resources.Where(r => r.TypeName.Equals("msh-resource-value",
                StringComparison.OrdinalIgnoreCase));

            // The Where query is deferred, so both Count calls and the FirstOrDefault on the pool
            // thread scan the event's resources again.
            if (mastershipResource.Count() > 0)
            {
                // Unlike the signal and cavity handlers, this sets the flag before the work item
                // has stored the new values. HasInitialValue can therefore be true while the
                // fields still hold older ones.
                SetInitialValueFlag();
                Logger.LogDebugMessage("SubscriptionCallBack", String.Format(" {0} -> {1}", this.GetType().Name, mastershipResource.Count()));

                // Runs on the thread pool so the subscription thread stays free; a missing
                // property resets its field to the default. An event that a later one has
                // overtaken is dropped.
                long eventNumber = NextEventNumber();
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            var resource = mastershipResource.FirstOrDefault();

                            if (resource != null)
                            {
                                lock (_lock)
                                {
                                    if (!IsNewestEvent(eventNumber))
                                    {
                                        return;
                                    }
                                    // For an event with holdmastership "1" and uid "5" but no
                                    // location, the fields become "1", "5" and empty.
                                    // Holdmastership then reads true and Uid reads 5.
                                    if (resource.HasResourceProperty("holdmastership"))
                                    {
                                        _holdmastershipValue = resource.GetResourceProperty("holdmastership").Value;
                                    }
                                    else
                                    {
                                        _holdmastershipValue = "0";
                                    }

                                    if (resource.HasResourceProperty("uid"))
                                    {
                                        _uidValue = resource.GetResourceProperty("uid").Value;
                                    }
                                    else
                                    {
                                        _uidValue = "-1";
                                    }

                                    if (resource.HasResourceProperty("location"))
                                    {
                                        _locationValue = resource.GetResourceProperty("location").Value;
                                    }
                                    else
                                    {
                                        _locationValue = string.Empty;
                                    }

                                    if (resource.HasResourceProperty("alias"))
                                    {
                                        _aliasValue = resource.GetResourceProperty("alias").Value;
                                    }
                                    else
                                    {
                                        _aliasValue = string.Empty;
                                    }

                                    if (resource.HasResourceProperty("application"))
                                    {
                                        _applicationValue = resource.GetResourceProperty("application").Value;
                                    }
                                    else
                                    {
                                        _applicationValue = string.Empty;
                                    }

                                    // Raised while the lock is held, so a later event's work item
                                    // waits on the lock until this call returns.
                                    FireChangedEvent();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures in the work item are only logged. Fields assigned before
                            // the failure keep their new values.
                            Log.Exception(ex);
                        }
                    });
            }
        }


        protected override MastershipResourceEventArgs GetEventArgs()
        {
            // Passes the resource itself, so handlers read its current fields rather than a
            // snapshot.
            return new MastershipResourceEventArgs(this);
        }


        protected override string GetUrl()
        {
            // The self link of the listing entry; Request and Release append their action query to
            // it.
            return _resource.Self.Href;
        }


        protected override string GetSubscribeUrl()
        {
            Log.Msg(Logging.Log.Severity.Warning, "GetSubscribeUrl() is overridden from baseclass. Correct when mastership is fixed");

            // For a resource named "rapid" this gives "/rw/mastership/rapid"; a warning is logged
            // on every call.
            return "/rw/mastership/" + Name;
        }

        protected override string GetSelfLink()
        {
            Log.Msg(Logging.Log.Severity.Warning, "GetSelfLink() is overridden from baseclass. Correct when mastership is fixed");

            return string.Empty;
        }


        public bool Request()
        {
            Dictionary<string, string> form = new Dictionary<string, string>();

            // Sends a POST with an empty form. For example, a self link "/rw/mastership/rapid"
            // becomes "/rw/mastership/rapid?action=request".
            using (TransportResult result = Transport.Post(GetUrl() + "?action=request", form))
            {
                // On success the cached flag is set to held without waiting for an event, so
                // Holdmastership reads true at once. A failed status returns false and leaves the
                // flag unchanged. Transport exceptions propagate to the caller.
                if (result.IsSuccessStatusCode)
                {
                    _holdmastershipValue = "1";

                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        public bool Release()
        {
            Dictionary<string, string> form = new Dictionary<string, string>();

            using (TransportResult result = Transport.Post(GetUrl() + "?action=release", form))
            {
                if (result.IsSuccessStatusCode)
                {
                    // Clears the cached flag on success, so Holdmastership reads false before any
                    // event confirms the release.
                    _holdmastershipValue = "0";

                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
