// Stand-in for the robot controller SDK's Controller and the controller it talks to. It holds one
// controller's state, read from a folder that plays the controller's file system, and starts the
// controller's web-service face (ControllerWebService) on 127.0.0.1. The caller plays the
// controller's side by setting that state; every change raises the SDK's events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal;
using DRAVEVIO.Robotics.Paint.IO.FileServices;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5
{
    public enum ControllerState
    {
        Init,
        SystemFailure,
        EmergencyStop,
        EmergencyStopReset,
        GuardStop,
        MotorsOff,
        MotorsOn
    }

    public class Controller : IDisposable
    {
        private ControllerState _state = ControllerState.MotorsOff;

        /// <summary>
        /// Creates the controller on a folder: %HOME%, %SYSTEM% and %INTERNAL% are its sub-folders,
        /// its configuration is read from the folder's cfg files and its options from options.txt.
        /// </summary>
        public Controller(string folder, string user, string password)
        {
            Folder = Path.GetFullPath(folder);
            GUID = Guid.NewGuid();
            UAS = new UAS(this, new UAS.User(user, password));
            RCP = new RCP();
            string optionsFile = Path.Combine(Folder, "options.txt");
            Options = System.IO.File.Exists(optionsFile)
                ? System.IO.File.ReadAllLines(optionsFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray()
                : new string[0];
            Configuration = new Configuration.Configuration(Folder);
            IOSystem = new IOSystem.IOSystem(Configuration);
            Rapid = new Rapid.Rapid(Configuration, Path.Combine(Folder, "RAPID"));
            FileServices = new FileServices(Folder);
            FileSystem = new FileSystemHelper(this);
            WebService = new ControllerWebService(this);
            Host = "127.0.0.1:" + WebService.Port;
        }

        private string Folder { get; set; }

        public Guid GUID { get; private set; }

        /// <summary>
        /// Where the web service listens: 127.0.0.1 and the port it was given.
        /// </summary>
        public string Host { get; private set; }

        public ControllerState State
        {
            get { return _state; }
            set
            {
                _state = value;
                StateChanged?.Invoke(this, value);
            }
        }

        public event Handler<Controller, ControllerState> StateChanged;

        public UAS UAS { get; private set; }

        public RCP RCP { get; private set; }

        public string[] Options { get; private set; }

        public static bool HasOption(string[] options, string name)
        {
            return options != null && options.Contains(name);
        }

        public Configuration.Configuration Configuration { get; private set; }

        public IOSystem.IOSystem IOSystem { get; private set; }

        public Rapid.Rapid Rapid { get; private set; }

        public FileServices FileServices { get; private set; }

        public FileSystemHelper FileSystem { get; private set; }

        /// <summary>
        /// The controller's web-service face, with the paint state that the caller sets.
        /// </summary>
        public ControllerWebService WebService { get; private set; }

        public string TranslatePath(string path)
        {
            return path.Replace("%HOME%", Folder + "/HOME")
                       .Replace("%SYSTEM%", Folder + "/SYSTEM")
                       .Replace("%INTERNAL%", Folder + "/INTERNAL");
        }

        public void Dispose()
        {
            WebService.Dispose();
        }
    }

    /// <summary>
    /// The controller's user administration: the logged-in user and every user it has known.
    /// </summary>
    public class UAS
    {
        private readonly Controller _controller;
        private readonly List<User> _users = new List<User>();
        private User _currentUser;

        internal UAS(Controller controller, User user)
        {
            _controller = controller;
            _currentUser = user;
            _users.Add(user);
        }

        public User CurrentUser
        {
            get { return _currentUser; }
            set
            {
                _currentUser = value;
                lock (_users)
                {
                    _users.Add(value);
                }
                UserChanged?.Invoke(_controller, value);
            }
        }

        public event Handler<Controller, User> UserChanged;

        /// <summary>
        /// The password of the user of that name whom the controller knows last, else null.
        /// </summary>
        internal string PasswordOf(string name)
        {
            lock (_users)
            {
                User user = _users.LastOrDefault(u => u.Name == name);
                return user == null ? null : user.Password;
            }
        }

        public class User
        {
            public User(string name, string password)
            {
                Name = name;
                Password = password;
            }

            public static User None { get; } = new User(string.Empty, string.Empty);

            public string Name { get; private set; }

            public string Password { get; private set; }
        }
    }

    /// <summary>
    /// The controller's client connection; CID is this client's id.
    /// </summary>
    public class RCP
    {
        public uint CID { get; set; } = 1;
    }
}

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal
{
    public class FileSystemHelper
    {
        private readonly Controller _controller;

        internal FileSystemHelper(Controller controller)
        {
            _controller = controller;
        }

        public FileServices FileServices
        {
            get { return _controller.FileServices; }
        }

        public string TranslatePath(string path)
        {
            return _controller.TranslatePath(path);
        }
    }
}
