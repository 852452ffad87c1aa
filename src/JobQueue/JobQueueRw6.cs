/*
 * Forwards job-queue operations to the controller as commands and reads the queue back as Job
 * objects. Every write (append, insert, modify, delete, shift, clear, erase) packs its arguments
 * into an object array in a fixed order and passes it to _controller.PCP.ExecuteCommand. A result
 * code of Ok counts as success; any other code is logged and becomes false. Reads go through the
 * RobApi2 connection's job-queue object, and CreateJobs converts its entries under _lock.
 * QueueChanged registers with the controller's change event only for the first listener, and gives
 * each later listener an immediate snapshot of the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.JobQueue
{
    /// <summary>
    /// The public members do the work; the explicit IJobQueue members at the end only forward to
    /// them.
    /// </summary>
    public class JobQueueRw6 : IJobQueue
    {
        /// <summary>
        /// Used on two paths: PCP for commands and RobApi2Connection for reads and change events.
        /// It is assigned only in the constructor.
        /// </summary>
        private Controller _controller;

        public JobQueueRw6(Controller controller)
        {
            _controller = controller;
        }

        #region IJobQueue Members

        /// <summary>
        /// Sends JobQueueAppend with nine unnamed values: program, material, option 1, five further
        /// options fixed at zero, then quantity. Only the position of each value identifies it, so
        /// this order must stay in step with Insert and JobModify, which use the same first nine
        /// slots.
        /// </summary>
        public bool Append(int prg, int mtrl, int prgOpt1, int quantity)
        {
            int prgOpt2 = 0;
            int prgOpt3 = 0;
            int prgOpt4 = 0;
            int prgOpt5 = 0;
            int prgOpt6 = 0;
            object[] parameterArray = new object[] {
               prg, mtrl, prgOpt1, prgOpt2, prgOpt3, prgOpt4, prgOpt5, prgOpt6, quantity
            };

            // Exceptions from ExecuteCommand are not caught here and reach the caller, unlike in
            // Insert, JobDelete and JobModify.
            if (_controller.PCP.ExecuteCommand(CommandId.JobQueueAppend, parameterArray).Result == CommandResultCode.Ok)
            {
                return true;
            }
            else
            {
                Log.Msg(Log.Severity.Normal, this.GetType().ToString() + "::Append()::Failed!");
                return false;
            }

        }

        public bool Append(int program)
        {
            // The defaults are material 0, option 0 and quantity 1, so Append(7) sends {7, 0, 0,
            // 0, 0, 0, 0, 0, 1}.
            return Append(program, 0, 0, 1);
        }

        public bool Append(int program, int material)
        {
            return Append(program, material, 0, 1);
        }

        public bool Erase()
        {
            // Erase and Clear both send null as parameters and differ only in the command id.
            // Neither catches exceptions.
            if (_controller.PCP.ExecuteCommand(CommandId.JobQueueErase, null).Result == CommandResultCode.Ok)
            {
                return true;
            }
            else
            {
                Log.Msg(Log.Severity.Normal, this.GetType().ToString() + "::Erase()::Failed!");
                return false;
            }
        }

        public bool Clear()
        {
            if (_controller.PCP.ExecuteCommand(CommandId.JobQueueClear, null).Result == CommandResultCode.Ok)
            {
                return true;
            }
            else
            {
                Log.Msg(Log.Severity.Normal, this.GetType().ToString() + "::Clear()::Failed!");
                return false;
            }
        }

        public bool Insert(int progNo, int materialNumber, int progOpt1, int quantity, int position)
        {
            try
            {
                // Sends ten values: the same nine as Append, then the position. For example,
                // Insert(3, 2, 1, 4, 0) sends {3, 2, 1, 0, 0, 0, 0, 0, 4, 0}.
                object[] parameterArray = new object[] { progNo, materialNumber, progOpt1, 0, 0, 0, 0, 0, quantity, position };
                if (_controller.PCP.ExecuteCommand(CommandId.JobQueueInsert, parameterArray).Result == CommandResultCode.Ok)
                {
                    return true;
                }
                else
                {
                    Log.Msg(Log.Severity.Normal, this.GetType().ToString() + "::Insert()::Failed!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A thrown error is logged and turned into false, so callers see the same result
                // as for a non-Ok code.
                Log.Exception(ex);
                return false;
            }
        }

        public bool Shift()
        {
            // Sends JobQueueShift with no parameters. As in Append, Erase and Clear, exceptions
            // reach the caller.
            if (_controller.PCP.ExecuteCommand(CommandId.JobQueueShift, null).Result == CommandResultCode.Ok)
            {
                return true;
            }
            else
            {
                Log.Msg(Log.Severity.Normal, this.GetType().ToString() + "::Shift()::Failed!");
                return false;
            }

        }

        public bool JobDelete(int jobId)
        {
            try
            {
                // The job is identified by its id, the value read back as Job.ID in Queue, not by
                // its place in the queue.
                object[] parameterArray = new object[] { jobId };
                if (_controller.PCP.ExecuteCommand(CommandId.JobQueueDelete, parameterArray).Result == CommandResultCode.Ok)
                {
                    return true;
                }
                else
                {
                    Log.Msg(Log.Severity.Normal, this.GetType().ToString() + "::JobDelete()::Failed!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public bool JobModify(int prg, int mtrl, int prgOpt1, int quantity, int id)
        {
            int prgOpt2 = 0;
            int prgOpt3 = 0;
            int prgOpt4 = 0;
            int prgOpt5 = 0;
            int prgOpt6 = 0;
            try
            {
                // Uses the same layout as Insert, with the job id in the tenth slot instead of a
                // position.
                object[] parameterArray = new object[] { prg, mtrl, prgOpt1, prgOpt2, prgOpt3, prgOpt4, prgOpt5, prgOpt6, quantity, id };
                if (_controller.PCP.ExecuteCommand(CommandId.JobQueueModify, parameterArray).Result == CommandResultCode.Ok)
                {
                    return true;
                }
                else
                {
                    Log.Msg(Log.Severity.Normal, this.GetType().ToString() + "::JobModify()::Failed!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public bool JobModify(Job job)
        {
            // Only program index, material index, option, quantity and id are sent. Other Job
            // data, such as its protected flag, is not written back.
            return JobModify(job.Program.Index, job.Material.Index, job.JobOption, job.Quantity, job.ID);
        }

        public IEnumerable<Job> Queue
        {
            get
            {
                // Each read queries the controller again and builds new Job objects. Nothing is
                // cached, so two reads can return different queues.
                return CreateJobs(_controller.RobApi2Connection.Paint.JobQueue.GetQueue());
            }
        }

        internal string ProgramPath
        {
            // Read on every call, so jobs built after the active mechanical unit changes use that
            // unit's path.
            get { return _controller.ActiveMechanicalUnit.ProgramPath; }
        }

        /// <summary>
        /// The source sequence is enumerated inside _lock, so conversions from the Queue getter,
        /// the snapshot thread and the change handler do not interleave. The method returns a
        /// ToList copy rather than the list being filled.
        /// </summary>
        private IEnumerable<Job> CreateJobs(IEnumerable<QueueEntry> queue)
        {
            List<Job> jobs = new List<Job>();
            lock (_lock)
            {
                foreach (QueueEntry job in queue)
                {
                    // Takes only program index, material index, option 1, quantity, id and the
                    // protected flag from each entry.
                    jobs.Add(new Job(
                        _controller.Mappings,
                        ProgramPath,
                        job.ProgramIndex,
                        job.MaterialIndex,
                        job.ProgramOption1,
                        job.Quantity,
                        job.Id,
                        job.Protected));
                }
                return jobs.ToList();
            }
        }

        /// <summary>
        /// Holds the listeners. The QueueChanged accessors change it, and Queue_QueueChanged
        /// invokes it.
        /// </summary>
        private event Handler<IEnumerable<Job>> _queueChanged;
        /// <summary>
        /// Serialises CreateJobs only. Adding and removing listeners do not take this lock.
        /// </summary>
        private object _lock = new object();

        private object _subscriptionLock = new object();
        /// <summary>
        /// Records whether registration with the controller was started. Setting it under
        /// _subscriptionLock stops two simultaneous first listeners from both registering.
        /// </summary>
        private bool _isSubscribed = false;

        public event Handler<IEnumerable<Job>> QueueChanged
        {
            add
            {
                // True for every listener after the first. Only these get an immediate snapshot;
                // the first listener waits for the next change event.
                bool haveSubscriptions = false;
                lock (_subscriptionLock)
                {
                    if (_isSubscribed == true)
                    {
                        haveSubscriptions = true;
                    }
                    else
                    {
                        _isSubscribed = true;

                            // Registration runs on a pool thread, so add does not wait on the
                            // controller. If registration throws, the flag is reset so the next
                            // listener tries again.
                            System.Threading.ThreadPool.QueueUserWorkItem(
                                delegate(object o)
                                {
                                    try
                                    {
                                        _controller.RobApi2Connection.Paint.JobQueue.AddHandlerToChangedEvent(Queue_QueueChanged);
                                    }
                                    catch (Exception ex)
                                    {
                                        _isSubscribed = false;
                                        Log.Exception(ex);
                                    }
                                });
                    }
                }

                // A change event raised before this line is not delivered to this listener.
                _queueChanged += value;

                if (haveSubscriptions)
                {
                    // Load Data
                    System.Threading.AutoResetEvent gotData = new System.Threading.AutoResetEvent(false);
                    IEnumerable<Job> data = null;
                    // The read runs on a pool thread while add blocks the subscribing thread on
                    // gotData.
                    System.Threading.ThreadPool.QueueUserWorkItem(
                        delegate(object o)
                        {
                            try
                            {
                                data = CreateJobs(_controller.RobApi2Connection.Paint.JobQueue.GetQueue());
                                gotData.Set();
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex);
                            }
                        });

                    // Waits at most 5 s. On a timeout or a failed read the handler is not called
                    // here; it gets the queue with the next change. The handle is disposed once
                    // set; after a time-out the read may still set it.
                    if (gotData.WaitOne(5000, false))
                    {
                        gotData.Dispose();
                        // The snapshot goes only to the new listener, on the subscribing thread,
                        // and not through _queueChanged.
                        value(data);
                    }

                }
            }
            remove
            {
                // _isSubscribed stays true, so a listener added later is treated as a repeat and
                // gets a snapshot at once.
                _queueChanged -= value;
            }
        }

        private void Queue_QueueChanged(object sender, QueueChangedEventArgs e)
        {
            // Nothing is built when there are no listeners. The controller subscription stays
            // registered after the last one is removed.
            // Read once, so a last listener removed on another thread cannot null it in between.
            var queueChanged = _queueChanged;
            if (queueChanged != null)
            {
                // Converts e.Queue directly without reading the queue from the controller again.
                var data = CreateJobs(e.Queue);
                queueChanged(data);
            }
        }

        #endregion

        #region IJobQueue Members


        /// <summary>
        /// Each member in this region only forwards to a public member, so behaviour is changed in
        /// the public members.
        /// </summary>
        bool IJobQueue.Append(int program, int material, int option, int quantity)
        {
            return Append(program, material, option, quantity);
        }

        bool IJobQueue.Append(int program, int material)
        {
            return Append(program, material);
        }

        bool IJobQueue.Append(int program)
        {
            return Append(program);
        }

        bool IJobQueue.Erase()
        {
            return Erase();

        }

        bool IJobQueue.Clear()
        {
            return Clear();
        }

        bool IJobQueue.Insert(int program, int material, int option, int quantity, int position)
        {
            return Insert(program, material, option, quantity, position);
        }

        bool IJobQueue.JobDelete(int jobId)
        {
            return JobDelete(jobId);
        }

        bool IJobQueue.JobModify(int program, int material, int jobOption, int quantity, int id)
        {
            return JobModify(program, material, jobOption, quantity, id);
        }

        bool IJobQueue.JobModify(Job job)
        {
            return JobModify(job);
        }

        IEnumerable<Job> IJobQueue.Queue
        {
            get { return Queue; }
        }

        /// <summary>
        /// Routes through the public event, so one-time registration and the snapshot also apply to
        /// subscribers that hold only an IJobQueue.
        /// </summary>
        event Handler<IEnumerable<Job>> IJobQueue.QueueChanged
        {
            add { this.QueueChanged += value; }
            remove { this.QueueChanged -= value; }
        }

        bool IJobQueue.Shift()
        {
            return Shift();
        }

        #endregion
    }

}
