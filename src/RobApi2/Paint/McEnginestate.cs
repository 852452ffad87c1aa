using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.RobApi2.Parser;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{

    /// <summary>
    /// Tracks the paint engine state from the mcenginestate resource, using a subscription when
    /// active and a direct read otherwise.
    /// </summary>
    class McEnginestate : ResourceBase<McEnginestateChangedEventArgs>
    {
        String _url = "rw/paint/mcenginestate";
        McEnginestateItem _mcEngineStateItem;

        /// <summary>
        /// Guards replacement of the cached item between the direct read and the pool-thread
        /// callback.
        /// </summary>
        object _lock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="McEnginestate"/> class.
        /// </summary>
        /// <param name="transport">The transport.</param>
        internal McEnginestate(RwsTransport transport)
            : base(transport)
        {
        }

        /// <summary>
        /// Gets the McEnginestate object. 
        /// </summary>

        public McEnginestateId State
        {
            get
            {
                // The callback sets the initial-value flag only after it has stored the item.
                if (IsSubscribed() && HasInitialValue())
                    return _mcEngineStateItem.State;
                else
                    return UpdateState();
            }
        }

        /// <summary>
        /// Updates the state.
        /// </summary>
        private McEnginestateId UpdateState()
        {
            AppState appState = null;

            try
            {
                appState = Transport.GetAppState(_url);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Rethrown after logging so callers see transport failures rather than a stale
                // state.
                throw;
            }

            if (appState != null)
            {
                ResourceState resourceState = appState.State as ResourceState;
                lock (_lock)
                {
                    _mcEngineStateItem = ResourceStateToMcEngineStateItem(resourceState);
                }
            }
            // If the reply was null the previous item is returned; with none yet the state is
            // Uninitialized.
            return _mcEngineStateItem != null ? _mcEngineStateItem.State : McEnginestateId.Uninitialized;
        }

        /// <summary>
        /// Resource State To  McEngine StateItem.
        /// </summary>
        /// <param name="resourceState">State of the resource.</param>
        /// <returns>
        /// McEnginestateItem instance.
        /// </returns>
        private McEnginestateItem ResourceStateToMcEngineStateItem(ResourceState resourceState)
        {
            // A null resource state yields a null item, which makes a later State read throw.
            if (resourceState != null)
            {
                resourceState.GetResource(_url);
                
                // Takes the first resource of type mcenginestate; if none exists the item wraps
                // null and its State throws.
                Resource mcEngineStateResource = resourceState.Resources.Where(x =>
                    x.TypeName.Equals("mcenginestate", System.StringComparison.InvariantCultureIgnoreCase)
                ).FirstOrDefault();
                return new McEnginestateItem(mcEngineStateResource);
            }

            return null;
        }

        /// <summary>
        /// To be called when a subscription event occurs.
        /// </summary>
        /// <param name="data">The data.</param>
        protected override void SubscriptionCallBack(AppState data)
        {
            ResourceState resourceState = data.State as ResourceState;
            IEnumerable<Resource> resources = GetResourcesList(resourceState);

            if (resources.Count() > 0)
            {
                Logger.LogDebugMessage("SubscriptionCallBack", string.Format(" {0} -> {1}", GetType().Name, resources.Count()));
                // Parsing and event firing run on a pool thread; failures are logged and the event
                // is not fired. An event that a later one has overtaken is dropped, and the
                // initial value counts only once the item is stored.
                long eventNumber = NextEventNumber();
                ThreadPool.QueueUserWorkItem((_) =>
                    {
                        try
                        {
                            lock (_lock)
                            {
                                if (!IsNewestEvent(eventNumber))
                                {
                                    return;
                                }
                                 _mcEngineStateItem = ResourceStateToMcEngineStateItem(resourceState);
                                SetInitialValueFlag();
                            }
                            // Fired outside the lock so handlers that read State do not run while
                            // holding it.
                            FireChangedEvent();
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    });
            }
        }

        /// <summary>
        /// Retrieves the resources list from the provided resource state.
        /// </summary>
        /// <param name="resourceState">The resource state.</param>
        private IEnumerable<Resource> GetResourcesList(ResourceState resourceState)
        {
            return resourceState.Resources.Where(r => r.TypeName.Equals("mcenginestate", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the event args.
        /// </summary>
        protected override McEnginestateChangedEventArgs GetEventArgs()
        {
            // State takes the cached item only when subscribed with an initial value; otherwise
            // this makes a network read.
            return new McEnginestateChangedEventArgs(State);
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        protected override String GetUrl()
        {
            return _url;
        }
    }

    /// <summary>
    /// Args for updating McEnginestate.
    /// </summary>
    class McEnginestateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="McEnginestateChangedEventArgs"/> class.
        /// </summary>
        /// <param name="mcEngineStateId">The mc engine state id.</param>
        public McEnginestateChangedEventArgs(McEnginestateId mcEngineStateId)
        {
            _mcEngineStateId = mcEngineStateId;
        }

        McEnginestateId _mcEngineStateId;

        /// <summary>
        /// Gets the state.
        /// </summary>
        public McEnginestateId State
        {
            get { return _mcEngineStateId; }
        }

    }

    /// <summary>
    /// Wraps one mcenginestate resource and maps its "state" property to McEnginestateId on every
    /// read.
    /// </summary>
    class McEnginestateItem
    {
        Resource _resource;

        public McEnginestateItem(Resource resource)
        {
            _resource = resource;
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        public McEnginestateId State
        {
            get
            {
                // Returned for a missing property or any unlisted value, including different
                // letter case.
                McEnginestateId state = McEnginestateId.Uninitialized;

                ResourceProperty property = _resource.GetResourceProperty("state");
                if (property != null)
                {
                    switch (property.Value)
                    {
                        case "cancel": return McEnginestateId.Cancel;
                        case "change": return McEnginestateId.Change;
                        case "decide": return McEnginestateId.Decide;
                        case "idle": return McEnginestateId.Idle;
                        case "param": return McEnginestateId.Param;
                        case "post": return McEnginestateId.Post;
                        case "prepare": return McEnginestateId.Prepare;
                        case "suspend": return McEnginestateId.Suspend;
                        case "sync": return McEnginestateId.Sync;
                    }
                }

                return state;
            }
        }

        public override string ToString()
        {
            return string.Format("state: {0}", State.ToString());
        }
    }

}
