namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
  using DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal;
  using DRAVEVIO.Robotics.Paint.IO.FileServices;
  using DRAVEVIO.Robotics.Paint.Logging;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Threading;
  using FileInfo = DRAVEVIO.Robotics.Paint.IO.FileServices.FileInfo;

  /// <summary>
  /// Polls firmware status files on the controller and reports the current upgrade state to
  /// subscribers.
  /// </summary>
  public class Upgrade
  {
    /// <summary>
    /// Poll time for events
    /// </summary>
    private const int _dueTime = 3000;

    /// <summary>
    /// Path for the IPS installation files on the RobotController
    /// </summary>
    private const string _filePath = "%INTERNAL%/firmware/ips/";

    /// <summary>
    /// File name for the host installation file.
    /// </summary>
    private const string _fileNameInstaller = "ips.ccpu.install";

    /// <summary>
    /// File name for the host installation state file.
    /// </summary>
    private const string _fileNameHost = "node{0}";

    /// <summary>
    /// File name suffix for the host installation state file.
    /// </summary>
    private const string _fileNameSuffix = ".status";

    /// <summary>
    /// Paintcontroller instance
    /// </summary>
    private Controller _paintController;

    /// <summary>
    /// Changed event
    /// </summary>
    private event EventHandler<UpgradeEventArgs> _changed;

    /// <summary>
    /// Timer object
    /// </summary>
    private Timer _timer;

    /// <summary>
    /// Lock object for _timer
    /// </summary>
    private object _timerLock = new object();

    /// <summary>
    /// The translated path
    /// </summary>
    private string _translatedPath = string.Empty;

    /// <summary>
    /// Lock object for FileInfos
    /// </summary>
    private object _fileInfoLock = new object();

    /// <summary>
    /// A cached copy of the upgrade files.
    /// </summary>
    private List<FileInfo> _fileInfos;

    /// <summary>
    /// Initializes a new instance of the <see cref="Upgrade"/> class.
    /// </summary>
    /// <param name="paintController">The paint controller.</param>
    public Upgrade(Controller paintController)
    {
      _paintController = paintController;
    }

    /// <summary>
    /// Gets the file system helper.
    /// </summary>
    /// <value>The file system helper.</value>
    internal FileSystemHelper FileSystem { get { return _paintController.RobotController.FileSystem; } }

    /// <summary>
    /// Upgrades changed.
    /// </summary>
    public event EventHandler<UpgradeEventArgs> Changed
    {
      // The first subscriber starts polling; every new subscriber immediately gets the current
      // state.
      add
      {
        if (_changed == null)
        {
          StartTimer();
        }
        _changed += value;
        ProcessUpgradeInfoList(GenerateUpgradeInfoList());
      }
      remove
      {
        // Polling stops when the last handler leaves.
        _changed -= value;
        if (_changed == null)
        {
          StopTimer();
        }
        }
      }

    private void StartTimer()
      {
      lock (_timerLock)
        {
        if (_timer == null)
          {
          // One-shot timer, due after 3000 ms; the callback re-arms it, so callbacks never
          // overlap.
          _timer = new Timer(TimerCallback, null, _dueTime, Timeout.Infinite);
          }
        }
      }

    private void StopTimer()
      {
      lock (_timerLock)
        {
        if (_timer != null)
          {
          _timer.Dispose();
          _timer = null;
          Log.Msg(Log.Severity.DEBUG, "Timer stopped.");
          }
        }
      }

    /// <summary>
    /// Timer Callback.
    /// </summary>
    private void TimerCallback(Object state)
    {
      try
      {
        lock (_timerLock)
        {
          // Holding the timer lock keeps StopTimer from disposing the timer while it is being
          // re-armed.
          ProcessUpgradeInfoList(GenerateUpgradeInfoList());

          // Polling continues while status files exist; when none remain an empty UpgradeInfo is
          // sent to signal the end.
          if (_timer != null && FileInfos != null && (FileInfos.Count) > 0)
            {
            // start again
            _timer.Change(_dueTime, Timeout.Infinite);
            }
          else
            {
            // all is ready; the next subscription reads the file list again
            StopTimer();
            _fileInfos = null;
            FireUpgradeStateChanged(new UpgradeInfo());
            }
          }
        }
      catch (Exception e)
        {
        Log.Exception(e);
        // Polling goes on after a failed round, so the next one tries again.
        lock (_timerLock)
          {
          if (_timer != null)
            {
            _timer.Change(_dueTime, Timeout.Infinite);
            }
          }
        }
    }

    /// <summary>
    /// Gets the file infos.
    /// </summary>
    private List<FileInfo> FileInfos
    {
      // The file list is read once and cached; it is refreshed only after GenerateUpgradeInfoList
      // clears it on a missing file.
      get
      {
        try
          {
          if (_fileInfos != null)
            {
            return _fileInfos;
            }

          lock (_fileInfoLock)
          {
            // The path is translated once and reused.
            if (string.IsNullOrEmpty(_translatedPath))
              {
                _translatedPath = FileSystem.TranslatePath(_filePath);
              }
            var files = _paintController.RobotController.FileServices.GetFiles(_translatedPath, "*" + _fileNameSuffix);
            _fileInfos = new List<FileInfo>(files);
            return _fileInfos;
          }
        }
        catch (Exception e)
        {
          Log.Exception(e);
          throw;
        }
      }
    }

    /// <summary>
    /// Generates the upgrade info list.
    /// </summary>
    /// <returns>A list of UpgradeInfo</returns>
    private List<UpgradeInfo> GenerateUpgradeInfoList()
    {
      try
      {
        lock (_fileInfoLock)
        {
          var list = new List<UpgradeInfo>();
          // Iterates backwards over the cached list; each file needs at least three lines: state,
          // host, progress.
          for (int i = FileInfos.Count - 1; i >= 0; i--)
            {
            Stream stream = null;
            try
            {
                stream = FileSystem.FileServices.Get(FileInfos[i].FullPath);
                try
              {
                  StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                  String read = sr.ReadToEnd();
                  var fileToken = read.Split(new Char[] { '\n' });
                  if (fileToken.Length >= 3)
                    {
                    var state = fileToken[0].Trim();
                    var host = fileToken[1].Trim();
                    var progress = fileToken[2].Trim();
                    list.Add(new UpgradeInfo(FileInfos[i].Name, new string[] { state, host, progress }));
                  }
                }
                finally
                {
                  if (stream != null)
                    {
                    stream.Dispose();
                    }
                  }
                }
            catch (Exception e)
                {
              // A status file that vanished invalidates the whole cache; the partial result is
              // dropped and the next read fetches the list again.
              if (e.Message == "S_errno_ENOENT (code=550)")
                  {
                Log.Msg(Log.Severity.WARNING, "Non existing file. Cleared list.");
                _fileInfos = null;
                list = new List<UpgradeInfo>();
                  continue;
                  }
              Log.Exception(e);
              }
            }
          return list;
          }
        }
      catch (Exception e)
        {
        Log.Exception(e);
        }
      // Any other failure is logged and yields an empty list.
      return new List<UpgradeInfo>();
      }

    /// <summary>
    /// Processes the upgrade info list.
    /// </summary>
    /// <param name="list">The list.</param>
    private void ProcessUpgradeInfoList(List<UpgradeInfo> list)
    {
      if (list != null)
      {
        // Sorting relies on UpgradeInfo's ordering; the first element after sorting is reported,
        // or null when the list is empty.
        list.Sort();
        var currentUpgrade = list.FirstOrDefault();
        FireUpgradeStateChanged(currentUpgrade);
      }
    }

    /// <summary>
    /// Fires the upgrade state changed event.
    /// </summary>
    /// <param name="upgradeState">State of the upgrade.</param>
    private void FireUpgradeStateChanged(UpgradeInfo upgradeState)
    {
      if (_changed != null)
      {
        _changed.Invoke(this, new UpgradeEventArgs(upgradeState));
      }
    }
  }

  public class UpgradeEventArgs : EventArgs
  {
    private UpgradeInfo _upgradeInfo;

    public UpgradeEventArgs(UpgradeInfo upgradeInfo)
    {
      _upgradeInfo = upgradeInfo;
    }

    public UpgradeInfo UpgradeInfo { get { return _upgradeInfo; } }
  }
  }
