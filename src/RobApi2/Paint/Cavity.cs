/*
 * Keeps the paint system's cavity list from "rw/paint/cavity" and reports changes to it. Once a
 * subscription has delivered the list, GetCavities serves a copy of the cache; otherwise it
 * fetches the resource and replaces the cache. Subscription events are parsed on the thread pool,
 * and only the newest one stores its list before Changed is raised. Entries are the resources
 * whose type is "cavity-no".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    public class Cavity : ResourceBase<CavityChangedEventArgs>
    {
        string _url = "rw/paint/cavity";
        /// <summary>
        /// Type names are compared ignoring case, both for fetched state and in the event filter.
        /// </summary>
        readonly string TYPE_NAME = "cavity-no";

        List<CavityItem> _cavityItems = new List<CavityItem>();
        object _lock = new object();

        internal Cavity(RwsTransport transport) : base(transport)
        {
        
        }

        public IEnumerable<CavityItem> GetCavities()
        {
            if(IsSubscribed() && HasInitialValue())
            {
                // Copies the list so that callers are not affected by later updates. A list, once
                // stored, is never changed: an update stores a new one.
                return _cavityItems.ToList();
            }

            return GetCavityEntryList().ToList();
        }

        public CavityItem GetCavityEntry(int no)
        {
            // Searches whichever list GetCavities returns, so an unsubscribed Cavity issues a GET
            // for each lookup. If no entry has the number, FirstOrDefault's default is returned.
            var cavities = GetCavities();

            return cavities.Where(s => s.No == no).FirstOrDefault();
        }

        List<CavityItem> GetCavityEntryList()
        {
            var app = GetAppState();

            var state = app.State as ResourceState;

            lock (_lock)
            {
                // The field is replaced under the lock; the callback replaces it too, so the list
                // returned here is not changed under the caller.
                _cavityItems = ResourceStateToCavityItem(state);
            }

            return _cavityItems;
        }

        /// <summary>
        /// A null state, as when the fetched state is not a ResourceState, gives an empty list.
        /// Otherwise each matching resource becomes one CavityItem, in listing order.
        /// </summary>
        List<CavityItem> ResourceStateToCavityItem(ResourceState resourceState)
        {
            List<CavityItem> list = new List<CavityItem>();

            if (resourceState != null)
            {
                resourceState.GetResource(_url);

                var resources = resourceState.Resources.Where(x => x.TypeName.Equals(TYPE_NAME, StringComparison.InvariantCultureIgnoreCase));

                foreach (var r in resources)
                {
                    list.Add(new CavityItem(r));
                }
            }

            return list;
        }

        protected override void SubscriptionCallBack(AppState data)
        {
            var resourceState = data.State as ResourceState;

            var resources = resourceState.Resources.Where(x => x.TypeName.Equals(TYPE_NAME, StringComparison.InvariantCultureIgnoreCase));

            // Events that hold no cavity entry leave the cache and the initial value flag as they
            // are.
            if (resources.Count() > 0)
            {
                Logger.LogDebugMessage("SubscriptionCallBack", String.Format(" {0} -> {1}", this.GetType().Name, resources.Count()));

                long eventNumber = NextEventNumber();
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var list = ResourceStateToCavityItem(resourceState);

                        // Replaces the list under the lock, so readers never see a half-filled
                        // list; an event that a later one has overtaken is dropped, and the initial
                        // value counts only once the list is stored.
                        lock (_lock)
                        {
                            if (!IsNewestEvent(eventNumber))
                            {
                                return;
                            }
                            _cavityItems = list;
                            SetInitialValueFlag();
                        }

                        // Raised after the lock is released, so handlers do not hold it. An older
                        // event that was dropped raises nothing.
                        FireChangedEvent();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                });
            }
        }

        protected override CavityChangedEventArgs GetEventArgs()
        {
            // While subscribed with an initial value, this reads the list the callback just stored
            // and hands handlers their own copy; otherwise it fetches again.
            return new CavityChangedEventArgs(GetCavities());
        }

        protected override string GetUrl()
        {
            return _url;
        }
    }

    /// <summary>
    /// Carries the cavity list at the time of the change.
    /// </summary>
    public class CavityChangedEventArgs : EventArgs
    {
        private IEnumerable<CavityItem> _cavities;

        public CavityChangedEventArgs(IEnumerable<CavityItem> cavities)
        {
            this._cavities = cavities;
        }

        public IEnumerable<CavityItem> Cavities
        {
            get { return _cavities; }
        }
    }
}
