/*
 * Exposes RAPID execution state and its changed event through one Execution resource that is built
 * on first use of any member.
 */
using System;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid
{
    public class RapidDomain
    {
        Lazy<Execution> _execution;
        RwsTransport _transport;

        internal RapidDomain(RwsTransport transport)
        {
            _transport = transport;

            // The factory logs a construction failure and rethrows; with this Lazy constructor the
            // exception is cached, so every later access rethrows it without retrying.
            _execution = new Lazy<Execution>(() =>
            {
                try
                {
                    return new Execution(_transport);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            });

        }

        public ExecutionState ExecutionState
        {
            get { return _execution.Value.State; }
        }

        /// <summary>
        /// Adding or removing a handler also creates the Execution object if it does not exist yet.
        /// </summary>
        public void AddHandlerToChangedEvent(EventHandler<ExecutionStateEventArgs> changed)
        {
            _execution.Value.AddHandlerToChangedEvent(changed);
        }

        public void RemoveHandlerToChangedEvent(EventHandler<ExecutionStateEventArgs> changed)
        {
            _execution.Value.RemoveHandlerToChangedEvent(changed);
        }
    }
}
