/*
 * Tracks the controller's RAPID execution state (stopped, running or unknown) as read from the
 * execution resource. Once a subscription has delivered a value, the State getter serves the
 * cached one; otherwise it polls the controller. Subscription callbacks parse the state on a pool
 * thread, store it under a lock and fire the changed event, whose arguments read State again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.RobApi2.Parser;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid
{
    public class Execution : ResourceBase<ExecutionStateEventArgs>
    {
        /// <summary>
        /// Shared cache that both UpdateState and the subscription callback write.
        /// </summary>
        ExecutionState _state;
        string _url = @"/rw/rapid/execution";
        object _lock = new object();

        internal Execution(RwsTransport transport)
            : base(transport)
        { }

        public ExecutionState State
        {
            get
            {
                // Before the first event arrives the cache holds no delivered value, so the getter
                // falls back to a request.
                if (IsSubscribed() && HasInitialValue())
                    return _state;
                else
                   return UpdateState();
            }
        }

        private ExecutionState UpdateState()
        {
            // Polls the controller on each call and also refreshes the cache that State returns
            // once subscribed.
            AppState appState = GetAppState();
            ResourceState resourceState = appState.State as ResourceState;
            Resource resource = resourceState.GetResource("execution");
            _state = GetExecutionState(resource);
            return _state;
        }

        protected override void SubscriptionCallBack(AppState data)
        {
            ResourceState resourceState = data.State as ResourceState;

            IEnumerable<Resource> resources = GetResourcesList(resourceState);


            // A notification with no execution resources is ignored: nothing is parsed and no
            // event fires.
            if (resources.Count() > 0)
            {
                Logger.LogDebugMessage("SubscriptionCallBack", string.Format(" {0} -> {1}", GetType().Name, resources.Count()));
                // The parse and event run on a pool thread so the subscription callback returns at
                // once; exceptions there are only logged, as nothing would catch them. An event
                // that a later one has overtaken is dropped, and the initial value counts only once
                // the state is stored.
                long eventNumber = NextEventNumber();
                ThreadPool.QueueUserWorkItem((_) =>
                {
                    try
                    {
                        // Parsing happens outside the lock; only the store, the ordering check and
                        // the event are serialized.
                        ExecutionState state = ResourceToExecutionState(resourceState);
                        lock (_lock)
                        {
                            if (!IsNewestEvent(eventNumber))
                            {
                                return;
                            }
                            _state = state;
                            SetInitialValueFlag();
                            // Runs inside the lock after the flag is set, so GetEventArgs, which
                            // reads State, can take the stored value instead of polling.
                            FireChangedEvent();
                        }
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
            // Accepts either the execution resource or the execution-state event type, compared
            // without regard to case.
            return resourceState.Resources.Where(r => r.TypeName.Equals("rap-execution", StringComparison.OrdinalIgnoreCase)
                                                    || r.TypeName.Equals("rap-ctrlexecstate-ev", StringComparison.OrdinalIgnoreCase));
                                                    
        }

        private ExecutionState ResourceToExecutionState(ResourceState resourceState)
        {
            // Picks the resource whose self reference matches the subscription URL from the base
            // class.
            Resource resource = resourceState.GetResourceBySelf(GetSubscribeUrl());

            return GetExecutionState(resource);
        }

        private static ExecutionState GetExecutionState(Resource resource)
        {
            // Mapping is exact and case-sensitive: stopped and running give their states, while
            // any other text (such as Stopped) or a missing property gives Unkown.
            ResourceProperty property = resource.GetResourceProperty("ctrlexecstate");
            
            
            if (property != null)
            {
                switch (property.Value)
                {
                    case "stopped": return ExecutionState.Stopped;
                    case "running": return ExecutionState.Running;
                    default: return ExecutionState.Unkown;
                }
            }
            else
            {
                return ExecutionState.Unkown;
            }
        }

        protected override ExecutionStateEventArgs GetEventArgs()
        {
            return new ExecutionStateEventArgs(State);
        }

        protected override String GetUrl()
        {
            return _url;
        }
    }
}
