// Stand-in for the Windows Phone 8 SDK (System.Windows.Threading, .Input, .Data): the UI thread's
// dispatcher and timer, input event data and bindings.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// Runs actions in order on the one UI thread.
    /// </summary>
    public sealed class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "UI thread" }.Start();
        }

        /// <summary>
        /// Queues a on the UI thread.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        private void Run()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                }
            }
        }
    }

    /// <summary>
    /// Raises Tick on the UI thread every Interval while enabled.
    /// </summary>
    public class DispatcherTimer
    {
        private TimeSpan interval;
        private Timer timer;
        private int run;

        /// <summary>
        /// Raised on the UI thread every Interval.
        /// </summary>
        public event EventHandler Tick;

        /// <summary>
        /// Time between ticks; a change restarts a running timer.
        /// </summary>
        public TimeSpan Interval
        {
            get { return interval; }
            set
            {
                interval = value;
                if (IsEnabled)
                {
                    Start();
                }
            }
        }

        /// <summary>
        /// Whether the timer runs.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Starts the timer, or starts it again.
        /// </summary>
        public void Start()
        {
            Stop();
            IsEnabled = true;
            var thisRun = run;
            timer = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (IsEnabled && run == thisRun && Tick != null)
                {
                    Tick(this, EventArgs.Empty);
                }
            }), null, interval, interval);
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void Stop()
        {
            IsEnabled = false;
            run++;
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}

namespace System.Windows.Input
{
    /// <summary>
    /// Handler of mouse events.
    /// </summary>
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    /// <summary>
    /// Handler of mouse button events.
    /// </summary>
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    /// <summary>
    /// Data of a gesture such as Tap.
    /// </summary>
    public class GestureEventArgs : RoutedEventArgs
    {
    }

    /// <summary>
    /// Data of a mouse or touch event.
    /// </summary>
    public class MouseEventArgs : RoutedEventArgs
    {
    }

    /// <summary>
    /// Data of a press or release.
    /// </summary>
    public class MouseButtonEventArgs : MouseEventArgs
    {
        /// <summary>
        /// Set by a handler to stop the event's route.
        /// </summary>
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Data
{
    /// <summary>
    /// Ties a property to a property of a source.
    /// </summary>
    public class Binding
    {
        /// <summary>
        /// A binding to the source's property named path.
        /// </summary>
        public Binding(string path)
        {
            Path = path;
        }

        internal string Path { get; private set; }

        /// <summary>
        /// The object whose property is followed.
        /// </summary>
        public object Source { get; set; }
    }
}
