/*
 * Tracks the paint cycle state of the controller. A subscription notification that contains a
 * cyclestate resource is mapped to a CyclestateState on the thread pool, stored under _lock and
 * announced through the changed event. Reading State returns the stored value once a subscription
 * has delivered one; otherwise it polls the controller and stores that result too.
 */
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    internal class Cyclestate : ResourceBase<CyclestateChangedEventArgs>
    {
        private string _url = "rw/paint/cyclestate";
        /// <summary>
        /// The last mapped state, written under _lock by polling or by the subscription.
        /// </summary>
        private CyclestateState _state;
        
        private object _lock = new object();
              
        internal Cyclestate(RwsTransport transport) : base(transport)
        {
        }

        /// <summary>
        /// Before the first notification arrives, or without a subscription, every read polls the
        /// controller.
        /// </summary>
        public CyclestateState State
        {
            get
            {
                if (IsSubscribed() && HasInitialValue())
                {
                    return _state;
                }
                return UpdateState();
            }
        }

        public override void AddHandlerToChangedEvent(EventHandler<CyclestateChangedEventArgs> changed)
        {
            base.AddHandlerToChangedEvent(changed);
        }

        public override void RemoveHandlerToChangedEvent(EventHandler<CyclestateChangedEventArgs> changed)
        {
            base.RemoveHandlerToChangedEvent(changed);
        }
        
        
        private CyclestateState UpdateState()
        {
            AppState appState = GetAppState();
            ResourceState resourceState = appState.State as ResourceState;
            // Finds the resource named cyclestate in the reply; the mapping then reads its state
            // property.
            Resource res = resourceState.GetResource("cyclestate");
            lock (_lock)
            {
                _state = GetCyclestateState(res);
            }

            return _state;
        }

        protected override void SubscriptionCallBack(AppState data)
        {
            ResourceState resourceState = data.State as ResourceState;
            // Lazy query; it is enumerated again inside the work item, under the lock.
            IEnumerable<Resource> list = GetResourcesList(resourceState);
            if (list.Count() > 0)
            {
                Logger.LogDebugMessage("SubscriptionCallBack", string.Format(" {0} -> {1}", this.GetType().Name, list.Count()));

                // An event that a later one has overtaken is dropped, and the initial value counts
                // only once the state is stored.
                long eventNumber = NextEventNumber();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        lock (_lock)
                        {
                            if (!IsNewestEvent(eventNumber))
                            {
                                return;
                            }
                            // Only the first cyclestate resource of the notification is used.
                            _state = GetCyclestateState(list.FirstOrDefault());
                            SetInitialValueFlag();
                        }
                        FireChangedEvent();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                });
            }
        }

        private IEnumerable<Resource> GetResourcesList(ResourceState resourceState)
        {
            return
                (from r in resourceState.Resources
                 where
                     r.TypeName.Equals("cyclestate", StringComparison.OrdinalIgnoreCase)
                 select r);
        }

        /// <summary>
        /// Matches the state text exactly and case-sensitively. "idle" maps to Idle, while "Idle",
        /// any other text or a missing state property maps to Unknown.
        /// </summary>
        private static CyclestateState GetCyclestateState(Resource resource)
        {
            ResourceProperty prop = resource.GetResourceProperty("state");
            if (prop != null)
            {
                switch (prop.Value)
                {
                    case "mc_main": return CyclestateState.Mc_main;
                    case "pre_main": return CyclestateState.Pre_main;
                    case "in_module": return CyclestateState.In_module;
                    case "post_main": return CyclestateState.Post_main;
                    case "inhibited": return CyclestateState.Inhibited;
                    case "idle": return CyclestateState.Idle;
  
                    default: return CyclestateState.Unknown;
                }
            }

            return CyclestateState.Unknown;
        }

        private CyclestateState ResourceToCyclestateState(ResourceState resourceState)
        {
            Resource res = resourceState.GetResourceBySelf(GetSubscribeUrl());                     
            return GetCyclestateState(res);
        }

        /// <summary>
        /// Reads State, so once an initial value is stored this uses the cached state; otherwise it
        /// polls.
        /// </summary>
        protected override CyclestateChangedEventArgs GetEventArgs()
        {
            return new CyclestateChangedEventArgs(State);
        }

        protected override string GetUrl()
        {
            return _url;
        }

    }
}
