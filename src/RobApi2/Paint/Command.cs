/*
 * Sends paint commands to the controller and pairs each one with the result the controller reports
 * later. ExecuteCommand PUTs the command, takes the serial from the reply, registers a
 * PendingCommand and blocks on its event. The subscription callback stores each new result list
 * and fires the changed event, whose handler matches serials and wakes the waiters. Results can
 * also be read directly: from the cache once a subscription has delivered them, and otherwise by
 * polling. An optional single-command mode rejects other commands while one runs, and rapid
 * mastership is requested around each send unless it is already held.
 */
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Mastership;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.Paint.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    /// <summary>
    /// One in-flight command. Result is stored before Event is set, so the waiter can read it as
    /// soon as WaitOne returns.
    /// </summary>
    internal class PendingCommand
    {
        public string SerialId;
        public AutoResetEvent Event;
        public CommandResult Result;
    }
    
    public class Command : ResourceBase<CommandChangedEventArgs>
    {
        private string _url = "rw/paint/command";
        private RobApi2Connection _connection;
        /// <summary>
        /// The last result list, read by polling or by the subscription. It is guarded by _lock and
        /// replaced as a whole.
        /// </summary>
        private List<CommandResult> _commandResults = new List<CommandResult>();
        /// <summary>
        /// Commands still waiting for their result. Every access locks on the list itself.
        /// </summary>
        private List<PendingCommand> _commandsAwaitingResult = new List<PendingCommand>();
        private object _lock = new object();
        private object _lockObject = new object();
        /// <summary>
        /// True while a call made with singleCommandExecutionOnly is running; every other call is
        /// rejected during that time.
        /// </summary>
        private bool _singleCommandExecuting;
              
        internal Command(RwsTransport transport, RobApi2Connection connection)
            : base(transport)
        {
            // Hooks result matching into the changed event in the constructor, before any command
            // can be sent.
            SetupEvent();
            _connection = connection;
        }

        private void SetupEvent()
        {
            // Every changed event passes its result list to the matcher, which wakes the
            // ExecuteCommand calls whose serial appears in it. Monitor locks are reentrant, so the
            // nested lock on the same list inside the matcher does not block.
            AddHandlerToChangedEvent((sender, value) =>
            {
                lock (_commandsAwaitingResult)
                {
                    CheckCommandsWaitingForResult(value.ResultList);
                }
            });
        }

        private void CheckCommandsWaitingForResult(IEnumerable<CommandResult> resultList)
        {
            lock (_commandsAwaitingResult)
            {
                // Walks backwards so that removing a matched entry does not shift the entries
                // still to be visited. Skip(index).FirstOrDefault() yields the entry at index.
                for (int index = _commandsAwaitingResult.Count - 1; index >= 0; index--)
                {
                    PendingCommand item = _commandsAwaitingResult
                        .Skip(index)
                        .FirstOrDefault();

                    // Serials are compared as exact strings, and the first result with the same
                    // serial is taken.
                    CommandResult commandResult = 
                        resultList.Where(x => x.Serial == item.SerialId).FirstOrDefault();

                    if (commandResult != null)
                    {
                        Logger.LogDebugMessage("CheckCommandsWaitingForResult", "Ack, Serial: " + item.SerialId);
                        // The entry is removed before Set so it is never matched twice. Result is
                        // assigned before Set so the woken waiter sees it.
                        _commandsAwaitingResult.Remove(item);
                        item.Result = commandResult;
                        item.Event.Set();
                    }
                }
            }
        }

        public IEnumerable<CommandResult> GetCommandResults()
        {
            // Uses the cached list only after a subscription callback has filled it; otherwise it
            // polls the controller. A list, once stored, is never changed: an update stores a new
            // one.
            if (IsSubscribed() && HasInitialValue())
            {
                return _commandResults.ToList();
            }

            return GetCommandResultList().ToList();
        }

        /// <summary>
        /// Returns null when no result carries that number.
        /// </summary>
        public CommandResult GetCommandResult(int no)
        {
            IEnumerable<CommandResult> list = GetCommandResults();
            // A result with a non-numeric serial, such as the empty serial of a resource without
            // one, matches no number.
            return list.Where(s => int.TryParse(s.Serial, out int serial) && serial == no).FirstOrDefault();
        }

        /// <summary>
        /// Polls the controller, replaces the cached list under _lock and returns the list that is
        /// now cached.
        /// </summary>
        private List<CommandResult> GetCommandResultList()
        {
            AppState appState = GetAppState();
            ResourceState resourceState = appState.State as ResourceState;
            lock (_lock)
            {
                _commandResults = ResourceStateToCommandResult(resourceState);
            }

            return _commandResults;
        }

        /// <summary>
        /// Turns every commandresult-entry resource, matched case-insensitively, into a
        /// CommandResult. A null state gives an empty list.
        /// </summary>
        private List<CommandResult> ResourceStateToCommandResult(ResourceState resourceState)
        {

            List<CommandResult> list = new List<CommandResult>();
            if (resourceState != null)
            {
                resourceState.GetResource(_url);
                IEnumerable<Resource> resources =
                    resourceState.Resources.Where(x => x.TypeName.Equals("commandresult-entry", StringComparison.InvariantCultureIgnoreCase));

                foreach (Resource resource in resources)
                {
                    list.Add(new CommandResult(resource));
                }
            }

            return list;
        }

        protected override void SubscriptionCallBack(AppState data)
        {
            ResourceState resourceState = data.State as ResourceState;
            IEnumerable<Resource> resourcesList = GetResourcesList(resourceState);
            // A notification with no commandresult-entry resources neither updates the cache nor
            // fires the event.
            if (resourcesList.Count() > 0)
            {
                Logger.LogDebugMessage("SubscriptionCallBack", string.Format(" {0} -> {1}", this.GetType().Name, resourcesList.Count()));

                // Parsing and firing run on the thread pool, away from the subscription callback
                // thread. An event that a later one has overtaken is dropped, and the initial value
                // counts only once the list is stored.
                long eventNumber = NextEventNumber();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        List<CommandResult> result = ResourceStateToCommandResult(resourceState);
                        lock (_lock)
                        {
                            if (!IsNewestEvent(eventNumber))
                            {
                                return;
                            }
                            _commandResults = result;
                            SetInitialValueFlag();
                        }

                        FireChangedEvent();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                });
            }
        }

        /// <summary>
        /// Lazy query that runs each time it is enumerated, so the two Count() calls above each
        /// walk the resources.
        /// </summary>
        private IEnumerable<Resource> GetResourcesList(ResourceState resourceState)
        {
            return
                (from r in resourceState.Resources
                 where
                     r.TypeName.Equals("commandresult-entry", StringComparison.OrdinalIgnoreCase)
                 select r);
        }

        /// <summary>
        /// Builds the event data from a fresh poll, which also replaces the cached list, rather
        /// than from the list the callback stored.
        /// </summary>
        protected override CommandChangedEventArgs GetEventArgs()
        {
            return new CommandChangedEventArgs(GetCommandResultList());
        }

        protected override string GetUrl()
        {
            return _url;
        }

        public CommandResult ExecuteCommand(CommandId id, int timeout, params object[] args)
        {
            return ExecuteCommand(false, id, timeout, args);
        }

        /// <summary>
        /// Blocks until the controller reports the result for this command's serial, waiting up to
        /// twice timeout in milliseconds after the PUT, which gets timeout itself. When no
        /// controller result is obtained, it returns a local result with code
        /// SingleCommandExecutionOnly, Timeout or CommandFailed.
        /// </summary>
        public CommandResult ExecuteCommand(bool singleCommandExecutionOnly, CommandId id, int timeout, params object[] args)
        {
            // Results arrive only through the subscription, so without it the command could never
            // be acknowledged.
            if (!IsSubscribed())
            {
                throw new RobApi2Exception("Error when setting up command result event");
            }

            // The request carries at most ten argument fields, arg01 to arg10.
            if (args != null && args.Length > 10)
            {
                throw new RobApi2Exception("to many args");
            }


            // The check and the set happen under one lock, so two single-only calls cannot both
            // pass. While the flag is set, every call is rejected, whatever its own flag.
            lock (_lockObject)
            {
                if (_singleCommandExecuting) 
                {
                    Logger.LogDebugMessage("ExecuteCommand", "Command rejected, single command execution only.");
                    return new CommandResult(CommandResultCode.SingleCommandExecutionOnly);
                }

                if (singleCommandExecutionOnly) 
                {
                    _singleCommandExecuting = true;
                }
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("number", ((int)id).ToString());

            // For args {5, "A"} this sends number, arg01=5, arg02=A, and arg03 to arg10 as 0. With
            // args null, only number is sent.
            if (args != null)
            {
                for (int i = 1; i <= args.Length; i++)
                {
                    parameters.Add("arg" + i.ToString("00"), args[i - 1].ToString());
                }

                for (int i = args.Length + 1; i <= 10; i++)
                {
                    parameters.Add("arg" + i.ToString("00"), "0");
                }
            }

            bool requestMaster = false;
            try 
            {
                requestMaster = RequestMaster(); // request master rights in-case of using the command result Event. 
                using (TransportResult transportResult = Transport.Put("/rw/paint/command?action=send", parameters, timeout))
                {
                    if (transportResult.IsSuccessStatusCode)
                    {
                        AppState appState = transportResult.ResultToAppState();
                        ResourceState resourceState = appState.State as ResourceState;
                        // The PUT reply names the serial under which the controller will report
                        // this command's result.
                        Resource resource = resourceState.Resources.Where(x => x.TypeName.Equals("paint-command-serial")).FirstOrDefault();
                        string serial = resource.GetResourceProperty("serial").Value;
                        using AutoResetEvent autoResetEvent = new AutoResetEvent(false);
                        var request = new PendingCommand
                        {
                            Event = autoResetEvent,
                            SerialId = serial
                        };

                        // The entry is added only after the PUT returns, so a result that arrived
                        // before then is looked for in the results at hand.
                        lock (_commandsAwaitingResult)
                        {
                            _commandsAwaitingResult.Add(request);
                        }
                        CheckCommandsWaitingForResult(GetCommandResults());

                        // Waits up to twice the request timeout, in milliseconds, for the matcher
                        // to set the event.
                        if (autoResetEvent.WaitOne((timeout * 2), false))
                        {
                            Logger.LogDebugMessage("ExecuteCommand",
                                string.Format("#{0} -  Status : {1} ",
                                                request.SerialId,
                                                request.Result.Success ? "Success" : "Failed!"));


                            return request.Result;
                        }
                        else
                        {
                            lock (_commandsAwaitingResult)
                            {
                                // Removed so that a late result for this serial is not matched to
                                // an entry that no one waits on.
                                _commandsAwaitingResult.Remove(request);
                            }
                            return new CommandResult(CommandResultCode.Timeout);
                        }
                    }
                }
            }
            finally
            {
                // Only the call that set the flag clears it.
                if (requestMaster) 
                {
                    ReleaseMaster(); //Release mastership
                }
                if (singleCommandExecutionOnly)
                {
                    lock (_lockObject)
                    {
                        _singleCommandExecuting = false;
                    }
                }
            }

            // Reached when the PUT does not return a success status.
            return new CommandResult(CommandResultCode.CommandFailed);
        }

        private void ReleaseMaster()
        {
            MastershipResource ms = _connection.Mastership.Rapid;
            ms.Release();
        }

        /// <summary>
        /// Returns true only when this call gained mastership, which tells ExecuteCommand to
        /// release it afterwards.
        /// </summary>
        private bool RequestMaster()
        {
            MastershipResource ms = _connection.Mastership.Rapid;

            // While mastership is held through events, the request is skipped and nothing is
            // released afterwards.
            // Without a rapid mastership resource there is nothing to request.
            if (ms == null || ms.Holdmastership)
                return false; // no need to gain controll, we have it via events.

            return ms.Request();
        }
    }
}
