/*
 * Wraps a lower-level mastership resource of the same class name, passing its properties through
 * and raising its change notification again as a parameterless event. The inner Changed handler is
 * attached only while this wrapper has subscribers, so an unused wrapper leaves no handler on the
 * inner resource.
 */
using System;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Mastership;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Mastership
{
    public sealed class MastershipResource
    {
        /// <summary>
        /// The global:: prefix is needed because this class has the same name, so the short name
        /// would refer to this wrapper.
        /// </summary>
        private global::DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Mastership.MastershipResource _resource;

        internal MastershipResource(global::DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Mastership.MastershipResource resource)
        {
            _resource = resource;
        }

        public event Handler Changed
        {
            add
            {
                // The inner handler is added for the first subscriber only.
                if (_changed == null)
                    _resource.Changed += _resource_Changed;
                _changed += value;
            }
            remove
            {
                // The inner handler is removed when the last subscriber is gone.
                _changed -= value;
                if (_changed == null)
                    _resource.Changed -= _resource_Changed;
            }
        }

        private void _resource_Changed(object sender, MastershipResourceEventArgs e)
        {
            // The sender and event arguments are dropped, so subscribers learn only that something
            // changed and must read the properties again.
            if (_changed != null)
            {
                _changed();
            }
        }

        public string Name
        {
            get
            {
                // Unlike the other properties, a failure here reaches the caller without being
                // logged first.
                return _resource.Name;
            }
        }

        public bool Holdmastership
        {
            get
            {
                // Failures are logged and then rethrown with their original stack, so callers
                // still get the exception.
                try
                {
                    return _resource.Holdmastership;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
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
                    return _resource.Uid;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }
            }
        }

        public string Location
        {
            get
            {
                try
                {
                    return _resource.Location;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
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
                    return _resource.Alias;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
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
                    return _resource.Application;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Backing delegate for Changed; null means no subscribers, which is what the add and
        /// remove accessors test to attach or detach the inner handler.
        /// </summary>
        private event Handler _changed;
    }
}
