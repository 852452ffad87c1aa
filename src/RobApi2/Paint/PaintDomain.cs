using System;
using System.Collections.Generic;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.IO.FileServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Collections;
using DRAVEVIO.Robotics.Paint.PIB;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    /// <summary>
    /// PaintDomain, interface for RobApi2 of Paint.
    /// </summary>
    public class PaintDomain
    {
        /// <summary>
        /// Local vars.
        /// </summary>
        RwsTransport _transport;
        /// <summary>
        /// Each service object is built on first access; the true flag makes creation thread-safe
        /// so only one instance is made.
        /// </summary>
        Lazy<Queue> _queue;
        Lazy<IpsIp> _ipsIp;
        Lazy<Command> _command;
        Lazy<McEnginestate> _mcEngineState;
        Lazy<Cavity> _cavity;
        Lazy<Cyclestate> _cyclestate;
        Lazy<Robotstate> _robotstate;
        Lazy<Rcc> _rcc;

        RobApi2Connection _connection;

        /// <summary>
        /// Initializes a new instance of the <see cref="PaintDomain"/> class.
        /// </summary>
        /// <param name="transport">The transport.</param>
        internal PaintDomain(RwsTransport transport, RobApi2Connection connection)
        {
            _connection = connection;
            _transport = transport;
            // Nothing contacts the controller here; failures surface on first access to the
            // matching property.
            _queue = new Lazy<Queue>(SetupQueue, true);
            _ipsIp = new Lazy<IpsIp>(SetupIps, true);
            _command = new Lazy<Command>(SetupCommand, true);
            _mcEngineState = new Lazy<McEnginestate>(SetupMcEngineState, true);
            _cavity = new Lazy<Cavity>(SetupCavity, true);
            _cyclestate = new Lazy<Cyclestate>(SetupCyclestate, true);
            _robotstate = new Lazy<Robotstate>(SetupRobotstate, true);
            _rcc = new Lazy<Rcc>(SetupRcc, true);
        }

        /// <summary>
        /// The owning connection, passed to Command and Robotstate so they can reach the other
        /// domains.
        /// </summary>
        public RobApi2Connection Connection
        {
            get { return _connection; }
        }



        /// <summary>
        /// Setups the Rcc object.
        /// </summary>
        /// <returns>
        /// A new instance of Rcc object.
        /// </returns>
        private Rcc SetupRcc()
        {
            // Construction errors are logged and rethrown; Lazy caches the exception, so later
            // accesses rethrow it without retrying.
            try
            {
                return new Rcc(_transport);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Setups the Queue object.
        /// </summary>
        /// <returns>
        /// A new instance of Job Queue object.
        /// </returns>
        private Queue SetupQueue()
        {
            try
            {
                return new Queue(_transport);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Setups the Robot state object.
        /// </summary>
        /// <returns>
        /// A new instance of Robotstate object.
        /// </returns>
        private Robotstate SetupRobotstate()
        {
            try
            {
                return new Robotstate(_transport, _connection);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Setups the cycle state object.
        /// </summary>
        /// <returns>
        /// A new instance of cycle state object.
        /// </returns>
        private Cyclestate SetupCyclestate()
        {
            try
            {
                return new Cyclestate(_transport);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }


        /// <summary>
        /// Setups the ip/IPSAddress.
        /// </summary>
        /// <returns>
        /// A new instance of IpsIp object.
        /// </returns>
        private IpsIp SetupIps()
        {
            try
            {
                return new IpsIp(_transport);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Setups the command.
        /// </summary>
        /// <returns>
        /// A new instance of Command object.
        /// </returns>
        private Command SetupCommand()
        {
            try
            {
                return new Command(_transport, _connection);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        ///  Setups the McEngine state.
        /// </summary>
        /// <returns>
        /// A new instance of McEngine state object.
        /// </returns>
        private McEnginestate SetupMcEngineState()
        {
            try
            {
                return new McEnginestate(_transport);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Setups the Cavity object.
        /// </summary>
        /// <returns>
        /// A new instance of Cavity object.
        /// </returns>
        private Cavity SetupCavity()
        {
            try
            {
                return new Cavity(_transport);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Gets the transport.
        /// </summary>
        internal RwsTransport Transport
        {
            get { return _transport; }
        }


        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        public Command Command
        {
            // The first access builds the Command and may throw what its constructor throws.
            get { return _command.Value; }
        }

        /// <summary>
        /// Gets the job queue.
        /// </summary>
        /// <value>
        /// The job queue.
        /// </value>
        internal Queue JobQueue
        {
            get { return _queue.Value; }
        }

        #region Paint Information


        /// <summary>
        /// Gets the ips/IPSAddress.
        /// </summary>
        /// <value>
        /// The ips address.
        /// </value>
        internal IpsIp IpsIpAddress
        {
            get { return _ipsIp.Value; }
        }

        /// <summary>
        /// Gets the McEngine state.
        /// </summary>
        /// <value>
        /// The McEngine state.
        /// </value>
        internal McEnginestate McEngineState
        {
            get { return _mcEngineState.Value; }
        }

        /// <summary>
        /// Gets the cavity.
        /// </summary>
        /// <value>
        /// The cavity.
        /// </value>
        internal Cavity Cavity
        {
            get { return _cavity.Value; }
        }


        /// <summary>
        /// Gets the cycle state.
        /// </summary>
        /// <value>
        /// The cycle state.
        /// </value>
        internal Cyclestate CycleState
        {
            get { return _cyclestate.Value; }
        }


        /// <summary>
        /// Gets the robot state.
        /// </summary>
        /// <value>
        /// The robot state.
        /// </value>
        internal Robotstate RobotState
        {
            get { return _robotstate.Value; }
        }

        /// <summary>
        /// Gets the rcc.
        /// </summary>
        /// <value>The rcc.</value>
        internal Rcc Rcc
        {
            get { return _rcc.Value; }
        }
        #endregion
    }
}
