/*
 * Opens an RWS transport to one controller and hands it to the IO system, paint, RAPID and
 * mastership domains, each built on first access and then kept. While at least one subscriber
 * exists, the ConnectionChanged event keeps its own handler attached to the transport's event and
 * forwards each notification to the subscribers on a pool thread. Disposing releases the transport
 * and clears the field.
 */
using System;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Rapid;
using System.Threading;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.IoSystem;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Mastership;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    public class RobApi2Connection : IDisposable
    {
        /// <summary>
        /// Backing delegate for ConnectionChanged; it is null while nobody subscribes.
        /// </summary>
        private event EventHandler<ConnectionChangedEventArgs> _connectionChanged;
        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged
        {
            add
            {
                // True only for the first subscriber, since a non-null delegate has at least one
                // entry. This keeps the transport handler attached once: adding A then B
                // subscribes to the transport only on A.
                if (_connectionChanged == null || _connectionChanged.GetInvocationList().Count() == 0)
                {
                    _connectionChanged += value;
                    // A fresh delegate instance is fine here because the removal below matches
                    // delegates by target and method.
                    _transport.ConnectionChanged += new EventHandler<ConnectionChangedEventArgs>(_transport_ConnectionChanged);
                }
                else
                {
                    _connectionChanged += value;
                }
            }
            remove
            {
                _connectionChanged -= value;
                // Detaches from the transport once the last subscriber is gone: after adding A and
                // B, removing A keeps it attached and removing B detaches it.
                if (_connectionChanged == null || _connectionChanged.GetInvocationList().Count() == 0)
                {
                    _transport.ConnectionChanged -= new EventHandler<ConnectionChangedEventArgs>(_transport_ConnectionChanged);
                }
            }
        }

        private RwsTransport _transport;
        private Lazy<IoSystemDomain> _ioSystemDomain;
        private Lazy<PaintDomain> _paintDomain;
        private Lazy<RapidDomain> _rapidDomain;
        private Lazy<MastershipDomain> _mastershipDomain;
        /// <summary>
        /// Set by the first Dispose so that repeated calls do nothing.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Initializes a new instance of the RobApi2Connection class.
        /// </summary>
        public RobApi2Connection(string host, string userName, string password)
        {
            // The single transport shared by every domain and by the ConnectionChanged forwarding.
            _transport = new RwsTransport(host, userName, password);
            // Each factory logs a construction failure and rethrows; the true argument makes
            // creation thread-safe, so concurrent first accesses get one shared instance.
            _ioSystemDomain = new Lazy<IoSystemDomain>(() =>
            {
                try
                {
                    return new IoSystemDomain(_transport);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }, true);

            _paintDomain = new Lazy<PaintDomain>(() =>
            {
                try
                {
                    // Passes this connection so the paint domain, and the command and robot-state
                    // objects it creates, can refer back to it.
                    return new PaintDomain(_transport, this);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }, true);

            _rapidDomain = new Lazy<RapidDomain>(() =>
            {
                try
                {
                    return new RapidDomain(_transport);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }, true);

            _mastershipDomain = new Lazy<MastershipDomain>(() =>
            {
                try
                {
                    return new MastershipDomain(_transport);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw;
                }
            }, true);
        }

        
        /// <summary>
        /// Receives transport notifications; e is passed through unchanged to the subscribers.
        /// </summary>
        void _transport_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            // Handlers run on a pool thread so the transport is not blocked by them; they may run
            // after the last handler was removed, in which case the null check skips them. The
            // field is read once, so a removal in between cannot null it.
            ThreadPool.QueueUserWorkItem((_) =>
                {
                    var connectionChanged = _connectionChanged;
                    if (connectionChanged != null)
                    {
                        connectionChanged(this, e);
                    }
                });

        }      
        
        /// <summary>
        /// Gets the IRC5 IO system domain.
        /// </summary>
        /// <value>The IO system domain.</value>
        public IoSystemDomain IoSystem
        {
            get
            {
                return _ioSystemDomain.Value;
            }
        }

        /// <summary>
        /// Gets the IRC5 Paint domain.
        /// </summary>
        /// <value>The Paint domain.</value>
        public PaintDomain Paint
        {
            get
            {
                return _paintDomain.Value;
            }
        }

        public RapidDomain Rapid
        {
            get
            {
                return _rapidDomain.Value;
            }
        }

        public MastershipDomain Mastership
        {
            get
            {
                return _mastershipDomain.Value;
            }
        }

        /// <summary>
        /// Sets the impersonate uid.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        internal void SetImpersonateUid(uint uid, string user, string password)
        {
            // Forwards the user switch straight to the transport; nothing is stored here.
            _transport.SetImpersonateUid(uid, user, password);
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            // With disposing false the transport is left alone and only the flag is set.
            if (disposing && _transport != null)
            {
                _transport.Dispose();
                _transport = null;
            }

            this._disposed = true;
        }

        /// <summary>
        /// Releases all resources used by this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Disposal is already complete, so the runtime need not run a finalizer for this
            // object.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
