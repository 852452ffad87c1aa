/*
 * Wraps the mastership resources that the controller's RobApi2 connection exposes and finds the
 * one that serves a given domain. The first access to either member builds the wrapper list
 * through the Lazy, and every later call reuses that list. The explicit IMastership members only
 * forward to the public ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Logging;



namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Mastership
{
    public class MastershipRw6 : IMastership
    {
        private Controller _controller;
        /// <summary>
        /// Uses the default Lazy mode, which runs the factory once across threads and caches a
        /// thrown exception. After one failed setup, each access rethrows that same exception
        /// without asking the connection again.
        /// </summary>
        private readonly Lazy<IEnumerable<MastershipResource>> _mastershipResources;


        public MastershipRw6(Controller controller)
        {
            _controller = controller;
            _mastershipResources = new Lazy<IEnumerable<MastershipResource>>(SetupMastershipResource);
        }


        IEnumerable<MastershipResource> SetupMastershipResource()
        {
            try
            {
                var mastershipResources = new List<MastershipResource>();

                foreach (var x in _controller.RobApi2Connection.Mastership.MastershipResources)
                {
                    mastershipResources.Add(new MastershipResource(x));
                }

                return mastershipResources;
            }

            catch (Exception e)
            {
                Log.Exception(e);
                throw;
            }
        }


        public IEnumerator<MastershipResource> MastershipResources
        {
            // Each get returns a fresh enumerator over the same cached list.
            get { return _mastershipResources.Value.GetEnumerator(); }
        }


        public MastershipResource GetResourceDomain(MastershipResourceDomain domain)
        {
            // Names match ignoring case, so a resource named "RAPID" serves the Rapid domain. A
            // domain with no matching resource gives null, as does any value outside the three
            // cases.
            switch (domain)
            {
                case MastershipResourceDomain.Cfg:
                    return _mastershipResources.Value.Where(x => x.Name.Equals("cfg", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                case MastershipResourceDomain.Motion:
                    return _mastershipResources.Value.Where(x => x.Name.Equals("motion", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                case MastershipResourceDomain.Rapid:
                    return _mastershipResources.Value.Where(x => x.Name.Equals("rapid", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                default:
                    return null;
            }
        }


        #region IMastership Members

        IEnumerator<MastershipResource> IMastership.MastershipResources
        {
            get { return this.MastershipResources; }
        }

        MastershipResource IMastership.GetResourceDomain(MastershipResourceDomain domain)
        {
            return GetResourceDomain(domain);
        }

        #endregion
    }
}
