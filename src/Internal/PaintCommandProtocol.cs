using System;

using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.IO.FileServices;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal
{
    internal class PaintCommandProtocol
    {
        private const int _msDefaultTimeout = 5000;
        private RobApi2Connection _robApi2Connection;

        /// <summary>
        /// Constructor (no subscription of events)
        /// </summary>
        /// <param name="connection"></param>
        internal PaintCommandProtocol(RobApi2Connection connection)
        {
            _robApi2Connection = connection;
        }

        /// <summary>
        /// Executes a command with a default timeout of 5000ms.
        /// </summary>
        /// <param name="args">Array of arguments</param>
        internal CommandResult ExecuteCommand(CommandId commandId, object[] args)
        {
            return ExecuteCommand(commandId, args, false, _msDefaultTimeout);
        }

        /// <summary>
        /// Executes a command with a specified timeout.
        /// </summary>
        /// <param name="args">Array of arguments</param>
        /// <param name="timeout">Msec</param>
        internal CommandResult ExecuteCommand(CommandId commandId, object[] args, int timeout)
        {
            return ExecuteCommand(commandId, args, false, timeout);
        }

        /// <summary>
        /// Executes a command with a default timeout of 5000ms.
        /// </summary>
        /// <param name="singleCommandExecutionOnly">If true only one command is allowed to run at a time. Any new incomming command will returned with CommandImplementationComplete</param>
        /// <param name="args">Array of arguments</param>
        internal CommandResult ExecuteCommand(CommandId commandId, object[] args, bool singleCommandExecutionOnly)
        {
            return ExecuteCommand(commandId, args, singleCommandExecutionOnly, _msDefaultTimeout);
        }

        /// <summary>
        /// Executes a command with a specified timeout.
        /// </summary>
        /// <param name="singleCommandExecutionOnly">If true only one command is allowed to run at a time. Any new incomming command will returned with CommandImplementationComplete</param>
        /// <param name="args">Array of arguments</param>
        /// <param name="timeout">Msec</param>
        internal CommandResult ExecuteCommand(CommandId commandId, object[] args, bool singleCommandExecutionOnly, int timeout)
        {
            // The controller call runs on a pool thread so the wait below can cap it at 30 s,
            // independent of the command timeout passed through.
            System.Threading.AutoResetEvent waitForCommandToComplete = new System.Threading.AutoResetEvent(false);
            // Stays CommandFailed if the worker has not overwritten it.
            CommandResult commandResult = new CommandResult(CommandResultCode.CommandFailed);
            Exception commandException = null;

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(x =>
            {
                try
                {
                    commandResult = _robApi2Connection.Paint.Command.ExecuteCommand(singleCommandExecutionOnly, commandId, timeout, args);
                }
                catch (Exception ex)
                {
                    commandException = ex; 
                }
                waitForCommandToComplete.Set();
            }));

            // The outer wait is fixed at 30000 ms whatever timeout is given, so timeouts above 30
            // s are cut short here. A worker still running afterwards can still write the result,
            // unseen by the caller.
            if (false == waitForCommandToComplete.WaitOne(30000))
            {
                throw new TimeoutException("ExecuteCommand did not complete within 30sec");
            }
            // Disposed once the worker has set it; after a time-out the worker may still set it.
            waitForCommandToComplete.Dispose();
            if (null != commandException)
            {
                // Rethrowing resets the stack trace to this line.
                throw commandException;
            }

            return commandResult;
        }

        /// <summary>
        /// Executes a command given by its number with space separated arguments and the default timeout.
        /// </summary>
        internal CommandResult ExecuteCommand(int id, string parameters)
        {
            // Arguments are split on single spaces, so "1  2" yields an empty middle argument. A
            // null parameters string throws.
            return ExecuteCommand((CommandId)id, parameters.Split(' '));
        }
    }
}
