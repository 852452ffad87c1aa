// Stand-in for the controller SDK's configuration, IO system and RAPID access. The configuration
// is read from the folder's cfg files in the controller's text form; signals and RAPID tasks
// come from that configuration, RAPID data from the tasks' module files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration
{
    /// <summary>
    /// The domains are the folder's {NAME}.cfg files; GetDomain gives null for a missing one.
    /// </summary>
    public class Configuration
    {
        private readonly string _folder;
        private readonly Dictionary<string, Domain> _domains = new Dictionary<string, Domain>();

        internal Configuration(string folder)
        {
            _folder = folder;
        }

        public Domain GetDomain(string name)
        {
            lock (_domains)
            {
                Domain domain;
                if (!_domains.TryGetValue(name, out domain))
                {
                    string file = Path.Combine(_folder, name + ".cfg");
                    domain = System.IO.File.Exists(file) ? new Domain(System.IO.File.ReadAllLines(file)) : null;
                    _domains[name] = domain;
                }
                return domain;
            }
        }
    }

    /// <summary>
    /// A "TYPE:" line opens a type; each following line that starts with "-Name" is one instance
    /// of it, written as -attribute "value" pairs.
    /// </summary>
    public class Domain
    {
        private static readonly Regex _typeLine = new Regex(@"^([A-Za-z0-9_]+):\s*$");
        private static readonly Regex _pair = new Regex("-([A-Za-z0-9_]+)\\s+(\"([^\"]*)\"|(\\S+))");
        private readonly List<Type> _types = new List<Type>();

        internal Domain(IEnumerable<string> lines)
        {
            Type current = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                Match typeMatch = _typeLine.Match(line);
                if (typeMatch.Success)
                {
                    current = new Type(typeMatch.Groups[1].Value);
                    _types.Add(current);
                }
                else if (current != null && line.StartsWith("-Name"))
                {
                    // Only the line that starts with -Name is read, so attributes on lines that
                    // continue an instance after a trailing backslash are lost; the controller's
                    // cfg format lets one instance run over several such lines and keeps every
                    // attribute.
                    Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Match pair in _pair.Matches(line))
                    {
                        values[pair.Groups[1].Value] = pair.Groups[3].Success ? pair.Groups[3].Value : pair.Groups[4].Value;
                    }
                    current.Add(new Attribute(values));
                }
            }
        }

        public Type GetType(string name)
        {
            return _types.FirstOrDefault(t => t.Name == name);
        }
    }

    public class Type
    {
        private readonly List<Attribute> _attributes = new List<Attribute>();

        internal Type(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The type's instances.
        /// </summary>
        public Attribute[] Attributes
        {
            get { return _attributes.ToArray(); }
        }

        internal void Add(Attribute attribute)
        {
            _attributes.Add(attribute);
        }

        public Attribute GetAttribute(string name)
        {
            return _attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// One instance of a type; GetValue gives null for an attribute it does not have.
    /// </summary>
    public class Attribute
    {
        private readonly Dictionary<string, string> _values;

        internal Attribute(Dictionary<string, string> values)
        {
            _values = values;
        }

        public string Name
        {
            get { return GetValue("Name"); }
        }

        public string GetValue(string attribute)
        {
            string value;
            return _values.TryGetValue(attribute, out value) ? value : null;
        }
    }
}

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.IOSystem
{
    /// <summary>
    /// One signal for each EIO_SIGNAL instance of the configuration.
    /// </summary>
    public class IOSystem
    {
        private readonly List<IOSignal> _signals = new List<IOSignal>();

        internal IOSystem(Configuration.Configuration configuration)
        {
            Configuration.Domain eio = configuration.GetDomain("EIO");
            Configuration.Type type = eio == null ? null : eio.GetType("EIO_SIGNAL");
            if (type != null)
            {
                _signals.AddRange(type.Attributes.Select(a => new IOSignal(a.Name, a.GetValue("SignalType"))));
            }
        }

        internal IList<IOSignal> Signals
        {
            get { return _signals.AsReadOnly(); }
        }

        public IOSignal GetSignal(string name)
        {
            return _signals.FirstOrDefault(s => s.Name == name);
        }
    }

    public class IOSignal
    {
        private double _value;

        internal IOSignal(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public string Type { get; private set; }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                ValueChanged?.Invoke(this, value);
            }
        }

        public event Handler<IOSignal, double> ValueChanged;
    }
}

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Rapid
{
    public enum ExecutionState
    {
        Stopped,
        Running
    }

    /// <summary>
    /// The tasks of the SYS domain's CAB_TASKS; each task's num data is read from the module files
    /// in the RAPID/{task} folder.
    /// </summary>
    public class Rapid
    {
        private readonly List<Task> _tasks = new List<Task>();

        internal Rapid(Configuration.Configuration configuration, string folder)
        {
            Configuration.Domain sys = configuration.GetDomain("SYS");
            Configuration.Type type = sys == null ? null : sys.GetType("CAB_TASKS");
            if (type != null)
            {
                foreach (Configuration.Attribute attribute in type.Attributes)
                {
                    Task task = new Task(attribute.Name, Path.Combine(folder, attribute.Name));
                    _tasks.Add(task);
                    if (DefaultTask == null && string.Equals(attribute.GetValue("MotionTask"), "YES", StringComparison.OrdinalIgnoreCase))
                    {
                        DefaultTask = task;
                    }
                }
            }
        }

        public Task DefaultTask { get; private set; }

        public Task[] Tasks
        {
            get { return _tasks.ToArray(); }
        }
    }

    public class Task
    {
        /// <summary>
        /// Only num data declared with VAR or PERS and given an initial value, and not arrays, is
        /// found here; RAPID also has CONST num, num data declared without a value, which starts at
        /// 0, and num arrays, all of which a controller task holds as data.
        /// </summary>
        private static readonly Regex _numData = new Regex(@"\b(?:VAR|PERS)\s+num\s+(\w+)\s*:=\s*([^;]*);");
        private readonly Dictionary<string, Variable> _variables = new Dictionary<string, Variable>();
        private ExecutionState _executionState;

        internal Task(string name, string folder)
        {
            Name = name;
            if (Directory.Exists(folder))
            {
                // Only *.mod files are read, while a controller task also holds data declared in
                // its system modules, kept in .sys files.
                foreach (string module in Directory.GetFiles(folder, "*.mod").OrderBy(f => f))
                {
                    foreach (Match match in _numData.Matches(System.IO.File.ReadAllText(module)))
                    {
                        _variables[match.Groups[1].Value] = new Variable(match.Groups[1].Value, match.Groups[2].Value.Trim());
                    }
                }
            }
        }

        public string Name { get; private set; }

        public ExecutionState ExecutionState
        {
            get { return _executionState; }
            set
            {
                _executionState = value;
                ExecutionStateChanged?.Invoke(this, value);
            }
        }

        public event Handler<Task, ExecutionState> ExecutionStateChanged;

        /// <summary>
        /// Null when the task declares no num data of that name.
        /// </summary>
        public Variable GetVariable(string name)
        {
            Variable variable;
            return _variables.TryGetValue(name, out variable) ? variable : null;
        }
    }

    public class Variable
    {
        private string _value;

        internal Variable(string name, string value)
        {
            Name = name;
            _value = value;
        }

        public string Name { get; private set; }

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                ValueChanged?.Invoke(this, value);
            }
        }

        public event Handler<Variable, string> ValueChanged;
    }
}
