using System;
using System.IO;
using System.Linq;
using System.Threading;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using IRC5 = DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace Tests
{
    /// <summary>
    /// A stand-in controller on a temporary copy of the sample folder, and the paint controller
    /// that the library gives for it. One a test class; disposed at its end.
    /// </summary>
    public class ControllerFixture : IDisposable
    {
        public ControllerFixture()
        {
            // The library blocks pool threads while it waits for commands and events; the host
            // gives it enough of them.
            ThreadPool.SetMinThreads(64, 64);
            Folder = Path.Combine(Path.GetTempPath(), "paint-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleController"), Folder);
            Prepare(Folder);
            Robot = new IRC5.Controller(Folder, "operator", "secret");
            Paint = new Controllers().GetController(Robot);
        }

        public string Folder { get; private set; }

        public IRC5.Controller Robot { get; private set; }

        public Controller Paint { get; private set; }

        protected virtual void Prepare(string folder)
        {
        }

        /// <summary>
        /// Waits up to five seconds for the condition.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// The commands that reached the controller since the given count.
        /// </summary>
        public System.Collections.Generic.List<IRC5.ReceivedAction> CommandsSince(int count)
        {
            return Robot.WebService.Commands.Skip(count).ToList();
        }

        public void Dispose()
        {
            Robot.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}

namespace Tests
{
    /// <summary>
    /// Collects the values an event hands over and waits, at most five seconds, for one.
    /// </summary>
    public class Events<T>
    {
        private readonly System.Collections.Concurrent.BlockingCollection<T> _values = new System.Collections.Concurrent.BlockingCollection<T>();

        public void Add(T value)
        {
            _values.Add(value);
        }

        /// <summary>
        /// The first value that meets the condition; the values before it are dropped.
        /// </summary>
        public T Wait(Func<T, bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            T value;
            while (_values.TryTake(out value, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (condition(value))
                {
                    return value;
                }
            }
            throw new TimeoutException("No event value met the condition.");
        }
    }
}
