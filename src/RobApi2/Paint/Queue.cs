/*
 * Keeps a local copy of the controller's paint job queue, read from the queue resource, and
 * exposes it as QueueEntry objects. GetQueue returns a copy of the cached list once a subscription
 * is active and has delivered data; otherwise it fetches the state again and refreshes the cache.
 * Subscription notifications that contain a queue resource are parsed on a thread-pool thread,
 * stored under the lock only if they are still the newest, and then announced through
 * FireChangedEvent, for which GetEventArgs builds arguments from GetQueue. QueueEntry reads each
 * field from its resource on every access, falling back to -1 when the property is missing.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
  using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
  using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2;
  using DRAVEVIO.Robotics.RobApi2.Parser;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;

  internal class Queue : ResourceBase<QueueChangedEventArgs>
  {
    private string _url = "/rw/paint/queue";
    /// <summary>
    /// Latest parsed entries; the list is replaced as a whole under _lock rather than edited in
    /// place.
    /// </summary>
    private List<QueueEntry> _queueEntries = new List<QueueEntry>();
    private object _lock = new object();

    internal Queue(RwsTransport transport) : base(transport) { }

    public IEnumerable<QueueEntry> GetQueue()
    {
      // When either check fails the cache is not relied on and the state is fetched from the
      // controller instead.
      if (IsSubscribed() && HasInitialValue())
      {
        // Returns a copy; a list, once stored, is never changed: an update stores a new one.
        return _queueEntries.ToList<QueueEntry>();
      }
      else
      {
        // ToList copies the stored list, so callers never hold the cached instance itself.
        return UpdateQueueEntryList().ToList<QueueEntry>();
      }
    }

    private List<QueueEntry> UpdateQueueEntryList()
    {
      var data = GetAppState();
      // A state that is not a ResourceState becomes null here, which yields an empty list rather
      // than an error.
      var resourceState = data.State as ResourceState;
      lock (_lock)
      {
        _queueEntries = ResourceStateToQueueEntries(resourceState);
      }
      return _queueEntries;
    }

    /// <summary>
    /// Converts a resource state into entries; a null state gives an empty list.
    /// </summary>
    private List<QueueEntry> ResourceStateToQueueEntries(ResourceState resourceState)
    {
      List<QueueEntry> entryList = new List<QueueEntry>();
      if (resourceState != null)
      {
        Resource r = resourceState.GetResource(_url);
        // The declared entry count of the queue resource; int.Parse throws if the value is not
        // numeric.
        var length = int.Parse(r.GetResourceProperty("length").Value);
        // Type names are compared ignoring case, so any casing of queue-entry is counted.
        var queues = resourceState.Resources.Where(x => x.TypeName.Equals("queue-entry", System.StringComparison.InvariantCultureIgnoreCase));
        // A mismatch means the data is incomplete, so the whole parse is rejected: a length of 3
        // with only two queue-entry resources throws.
        if (length != queues.Count())
        {
          throw new RobApi2Exception("error in communication");
        }
        foreach (var res in queues)
        {
          entryList.Add(new QueueEntry(res));
        }
      }
      return entryList;
    }

    /// <summary>
    /// Searches a copy of the queue by id; returns null when nothing matches and the first match if
    /// ids repeat.
    /// </summary>
    public QueueEntry GetQueueEntry(int id)
    {
      var queue = GetQueue();
      return queue.Where(s => (s.Id == id)).FirstOrDefault<QueueEntry>();
    }

    protected override void SubscriptionCallBack(AppState data)
    {
      var resourceState = data.State as ResourceState;
      // Only notifications that contain a queue resource are handled; any other notification
      // leaves the cache and the listeners untouched.
      IEnumerable<Resource> list = GetResourcesList(resourceState);

      if (list.Count() > 0)
      {
        Logger.LogDebugMessage("SubscriptionCallBack", string.Format(" {0} -> {1}", GetType().Name, list.Count()));

        // The number is taken before queuing, so work items that finish out of order can be told
        // apart later.
        long eventNumber = NextEventNumber();
        // A parse failure, such as a length mismatch, is caught and logged below and leaves the
        // cached list unchanged.
        ThreadPool.QueueUserWorkItem(_ =>
        {
          try
          {
            var localQueueEntries = ResourceStateToQueueEntries(resourceState);
            lock (_lock)
            {
              // Replaced under the lock, so readers see either the old or the new list; an event
              // that a later one has overtaken is dropped, and the initial value counts only once
              // the list is stored.
              if (!IsNewestEvent(eventNumber))
              {
                return;
              }
              _queueEntries = localQueueEntries;
              SetInitialValueFlag();
            }
            // Fired after the lock is released, so handler code never runs while _lock is held.
            FireChangedEvent();
          }
          catch (System.Exception e)
          {
            DRAVEVIO.Robotics.Paint.Logging.Log.Exception(e);
          }
        });
      }
    }

    private IEnumerable<Resource> GetResourcesList(ResourceState resourceState)
    {
      return resourceState.Resources.Where(r => r.TypeName.Equals("queue", System.StringComparison.OrdinalIgnoreCase));
    }

    protected override QueueChangedEventArgs GetEventArgs()
    {
      // Each set of arguments holds its own copy, taken when the arguments are built.
      return new QueueChangedEventArgs(GetQueue());
    }

    protected override string GetUrl()
    {
      return _url;
    }
  }

  /// <summary>
  /// Carries a queue snapshot to change handlers; the sequence is kept by reference as given.
  /// </summary>
  internal class QueueChangedEventArgs : System.EventArgs
  {
    private IEnumerable<QueueEntry> _list;

    public QueueChangedEventArgs(IEnumerable<QueueEntry> list)
    {
      _list = list;
    }

    public IEnumerable<QueueEntry> Queue { get { return _list; } }
  }

  
  /// <summary>
  /// Wraps one queue-entry resource and reads every value from it on each access instead of caching
  /// it.
  /// </summary>
  internal class QueueEntry
  {
    private Resource _resource;
    public QueueEntry(Resource resource)
    {
      _resource = resource;
    }

    /// <summary>
    /// Every int property here follows one pattern: a missing property yields -1, and a present but
    /// non-numeric value makes int.Parse throw.
    /// </summary>
    public int Id
    {
      get
      {
        var prop = _resource.GetResourceProperty("id");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int Protected
    {
      get
      {
        var prop = _resource.GetResourceProperty("protected");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int Quantity
    {
      get
      {
        var prop = _resource.GetResourceProperty("quantity");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int ProgramIndex
    {
      get
      {
        var prop = _resource.GetResourceProperty("program_index");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int MaterialIndex
    {
      get
      {
        var prop = _resource.GetResourceProperty("material_index");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int ProgramOption1
    {
      get
      {
        var prop = _resource.GetResourceProperty("program_option_1");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int ProgramOption2
    {
      get
      {
        var prop = _resource.GetResourceProperty("program_option_2");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int ProgramOption3
    {
      get
      {
        var prop = _resource.GetResourceProperty("program_option_3");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int MaterialOption1
    {
      get
      {
        var prop = _resource.GetResourceProperty("material_option_1");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int MaterialOption2
    {
      get
      {
        var prop = _resource.GetResourceProperty("material_option_2");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }

    public int MaterialOption3
    {
      get
      {
        var prop = _resource.GetResourceProperty("material_option_3");
        if (prop != null)
          return int.Parse(prop.Value);
        else
          return -1;
      }
    }    

    /// <summary>
    /// Shows only id, program and material; each call parses those three properties again.
    /// </summary>
    public override string ToString()
    {
      return string.Format("entry:[ id:{0}, program:{1}, material:{2}]", Id, ProgramIndex, MaterialIndex);
    }
  }
}
