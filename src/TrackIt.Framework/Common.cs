using System;
using System.Threading;

namespace TrackIt.Utility.Common
{
    /// <summary>
    /// Checks of values.
    /// </summary>
    public static class ValueUtility
    {
        /// <summary>
        /// Whether the string is null or empty.
        /// </summary>
        public static bool IsEmptyOrNullString(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Throws an ArgumentNullException naming the argument when the value is null.
        /// </summary>
        public static void AssertNotNullObject(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    /// <summary>
    /// Helpers on the running process.
    /// </summary>
    public static class SystemUtility
    {
        /// <summary>
        /// Sleeps the current thread.
        /// </summary>
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        /// The managed id of the current thread.
        /// </summary>
        public static int CurrentThreadId
        {
            get { return Thread.CurrentThread.ManagedThreadId; }
        }

        /// <summary>
        /// The version of the assembly that defines the object's class.
        /// </summary>
        public static string GetAssemblyVersionAsString(object value)
        {
            return value.GetType().Assembly.GetName().Version.ToString();
        }
    }

    /// <summary>
    /// A stopwatch that runs from its creation.
    /// </summary>
    public class Stopwatch
    {
        private System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Restarts the stopwatch from zero.
        /// </summary>
        public void Start()
        {
            _stopwatch.Restart();
        }

        /// <summary>
        /// Stops the stopwatch.
        /// </summary>
        public Stopwatch Stop()
        {
            _stopwatch.Stop();
            return this;
        }

        /// <summary>
        /// The seconds measured.
        /// </summary>
        public double ElapsedSeconds()
        {
            return _stopwatch.Elapsed.TotalSeconds;
        }
    }
}

namespace TrackIt.Utility.Threading
{
    /// <summary>
    /// Work run by a ThreadWorker.
    /// </summary>
    public interface IThreadable
    {
        /// <summary>
        /// Does the work on the worker's thread.
        /// </summary>
        void Run(ThreadWorker threadWorker);
    }

    /// <summary>
    /// Runs an IThreadable on a background thread.
    /// </summary>
    public class ThreadWorker
    {
        private IThreadable _threadable;
        private Thread _thread;

        /// <summary>
        /// Creates the worker for the given work.
        /// </summary>
        public ThreadWorker(IThreadable threadable)
        {
            _threadable = threadable;
        }

        /// <summary>
        /// Starts the work on a background thread.
        /// </summary>
        public void Start()
        {
            _thread = new Thread(() => _threadable.Run(this));
            _thread.IsBackground = true;
            _thread.Start();
        }
    }
}
