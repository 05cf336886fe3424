using System.IO.IsolatedStorage;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvoVan.Tests
{
    /// <summary>
    /// Plays the phone app for the tests: one application whose root is a frame showing a page, and
    /// the UI thread that the library runs on.
    /// </summary>
    internal static class Phone
    {
        internal static readonly PhoneApplicationFrame Frame = Run(() =>
        {
            var frame = new PhoneApplicationFrame { Content = new PhoneApplicationPage { Content = new Grid() } };
            new Application().RootVisual = frame;
            return frame;
        });

        /// <summary>
        /// Starts the application before any test's first call.
        /// </summary>
        static Phone()
        {
        }

        internal static PhoneApplicationPage Page
        {
            get { return (PhoneApplicationPage)Frame.Content; }
        }

        /// <summary>
        /// The page's panel.
        /// </summary>
        internal static Grid LayoutRoot
        {
            get { return (Grid)Page.Content; }
        }

        /// <summary>
        /// Runs action on the UI thread and waits for it.
        /// </summary>
        internal static void Run(Action action)
        {
            Run<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Runs function on the UI thread and returns its result, or throws what it threw.
        /// </summary>
        internal static T Run<T>(Func<T> function)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        /// <summary>
        /// Waits up to ten seconds until condition holds on the UI thread.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Removes the saved settings, as on a first start.
        /// </summary>
        internal static void RemoveSettings()
        {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists("_TelvoVan\\settings.xml"))
            {
                store.DeleteFile("_TelvoVan\\settings.xml");
            }
        }
    }
}
