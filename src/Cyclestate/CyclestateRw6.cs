#region Using directives

using System;
using System.Threading;
using DRAVEVIO.Robotics.Paint.Controller.IRC5;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Logging;

#endregion

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Cyclestate
{
    /// <summary>
    ///     This cyclestate claas belongs to IRC5_RW6.
    /// </summary>
    public class CyclestateRw6 : ICyclestate
    {
        private Controller _paintController;

        private event Handler<CyclestateState> _cyclestateChanged;
        private bool _isSubscribed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CyclestateRw6" /> class.
        /// </summary>
        /// <param name="paintController">paintController</param>
        public CyclestateRw6(Controller paintController)
        {
            _paintController = paintController;
        }

        /// <summary>
        ///     Fires the cyclestate changed.
        /// </summary>
        /// <param name="cyclestateState">State of the cyclestate.</param>
        private void FireCyclestateChanged(CyclestateState cyclestateState)
        {
            // Read once, so a last handler removed on another thread cannot null it in between.
            var cyclestateChanged = _cyclestateChanged;
            if (cyclestateChanged != null)
            {
                cyclestateChanged(cyclestateState);
            }
        }

        private object _subscriptionLock = new object();

        /// <summary>
        ///     Cyclestate changed event
        /// </summary>
        public event Handler<CyclestateState> CyclestateChanged
        {
            add
            {
                var alreadySubscribed = false;

                // Only the first subscriber registers with the controller, and it does so on a
                // pool thread so the caller is not blocked by the connection.
                lock (_subscriptionLock)
                {
                    if (_isSubscribed)
                    {
                        alreadySubscribed = true;
                    }
                    else
                    {
                        _isSubscribed = true;
                        WaitCallback callback = delegate
                                                {
                                                    try
                                                    {
                                                        _paintController.RobApi2Connection.Paint.CycleState
                                                            .AddHandlerToChangedEvent(RobApi2CyclestateChanged);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Clearing the flag lets a later subscriber retry
                                                        // registration after a failure.
                                                        _isSubscribed = false;
                                                        Log.Exception(ex);
                                                    }
                                                };
                        ThreadPool.QueueUserWorkItem(callback);
                    }
                }

                // The handler is added outside the lock so a handler that fires the event cannot
                // deadlock on it.
                _cyclestateChanged += value;

                //Now all internal subscription has finished, this to avoid deadlock if someone fire this event from the handler
                if (alreadySubscribed)
                {
                    var waitHandle = new AutoResetEvent(false);
                    var cyclestateState = CyclestateState.Unknown;
                    ThreadPool.QueueUserWorkItem(delegate
                                                     {
                                                         try
                                                         {
                                                             cyclestateState =
                                                                (CyclestateState)
                                                                _paintController.RobApi2Connection.Paint.CycleState.State;
                                                             waitHandle.Set();
                                                         }catch(Exception ex)
                                                         {
                                                             Log.Exception(ex);
                                                         }
                                                     });
              
                    // Waits at most five seconds; on timeout or a failed read the new handler is
                    // called with Unknown. The handle is disposed once set; after a time-out the
                    // read may still set it.
                    if (waitHandle.WaitOne(5000, false))
                    {
                        waitHandle.Dispose();
                    }
                    // The first subscriber gets no initial call here and only sees later changes.
                    value(cyclestateState);
                }
            }

            // Removing the last handler does not unregister from the controller, so the flag stays
            // set.
            remove { _cyclestateChanged -= value; }
        }

        /// <summary>
        /// The controller state value is cast straight to CyclestateState, so both must use the
        /// same numbering.
        /// </summary>
        private void RobApi2CyclestateChanged(object sender, CyclestateChangedEventArgs args)
        {
            FireCyclestateChanged((CyclestateState)args.State);
        }

        #region ICyclestate Members

        /// <summary>
        ///     Access the cyclestate signal value
        /// </summary>
        /// <value>The cyclestate.</value>
        CyclestateState ICyclestate.Cyclestate
        {
            get { return (CyclestateState)_paintController.RobApi2Connection.Paint.CycleState.State; }
        }

        /// <summary>
        ///     Cyclestate changed event.
        /// </summary>
        event Handler<CyclestateState> ICyclestate.CyclestateChanged
        {
            add { CyclestateChanged += value; }
            remove { CyclestateChanged -= value; }
        }

        #endregion
    }
}
