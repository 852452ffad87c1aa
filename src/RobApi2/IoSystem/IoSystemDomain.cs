/*
 * Lists the controller's I/O signals and finds one by name. The first call to GetSignals fetches
 * every page of the signal listing, sorts the result by name and keeps it. Later calls return
 * copies of that list, and GetIoSignal searches a copy ignoring case, returning null when no name
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;


namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.IoSystem
{
    public class IoSystemDomain
    {
        RwsTransport _transport;
        List<IoSignal> _signals = new List<IoSignal>();


        internal IoSystemDomain(RwsTransport transport)
        {
            _transport = transport;
        }


        public IEnumerable<IoSignal> GetSignals()
        {
            // An empty cache counts as not loaded, so a controller that reports no signals is
            // asked again on every call.
            if (_signals.Count() == 0)
            {
                GetSignalList("rw/iosystem/signals");
            }

            return _signals.ToList();
        }

        /// <summary>
        /// Each page recurses into the next before storing its own signals, so pages are appended
        /// last to first and the sort restores the order. If any page fails, the exception unwinds
        /// through every level before AddRange runs, so nothing is kept.
        /// </summary>
        void GetSignalList(string href)
        {
            List<IoSignal> currentSignalList = new List<IoSignal>();
            AppState appState = null;

            try
            {
                appState = _transport.GetAppState(href);
            }
            catch (Exception ex)
            {
                Logging.Log.Exception(ex);
                throw;
            }

            if (appState != null)
            {
                var resourceState = appState.State as ResourceState;

                if (resourceState != null)
                {
                    foreach (var res in resourceState.Resources)
                    {
                        currentSignalList.Add(new IoSignal(_transport, res));
                    }

                    if (resourceState.HasNext())
                    {
                        GetSignalList(resourceState.Next);
                    }
                }
            }

            _signals.AddRange(currentSignalList);
            _signals.Sort();
        }

        public IoSignal GetIoSignal(string name)
        {
            var signals = GetSignals();

            return signals.Where(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }
    }
}
