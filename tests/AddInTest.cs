using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using DeepSeekWordAddIn;
using Microsoft.Win32;
using Servers;
using WordHost;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepSeekWordAddIn.Tests
{
    /// <summary>
    /// Clears the add-in's registry state around each test, keeps the backend stand-in running at
    /// ADDIN_API_BASE (test.runsettings) for the whole run, and runs the tests' windows on one UI thread.
    /// </summary>
    public abstract class AddInTest : IDisposable
    {
        protected static readonly BackendStandIn Backend;

        // One thread runs every window of the test run, as Word has one UI thread: Mono's
        // WindowsFormsSynchronizationContext posts each await's continuation to the thread that
        // first used it, and xunit may run the next test on another thread.
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        // A static constructor, so the stand-in and the UI thread start before the first test of
        // any derived class.
        static AddInTest()
        {
            Backend = new BackendStandIn(Environment.GetEnvironmentVariable("ADDIN_API_BASE"));
            // The thread takes the queue as a local: reading this class's statics from it would
            // wait for this constructor, which waits for the thread.
            var queue = UiWork;
            var uiThread = new Thread(() =>
            {
                foreach (var work in queue.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            OnUiThread(() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()));
        }

        private WordWindow _window;

        protected AddInTest() => ClearRegistry();

        public virtual void Dispose()
        {
            if (_window != null) OnUiThread(_window.Dispose);
            ClearRegistry();
        }

        private static void ClearRegistry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MeldeRel", false);
            LicenseManager.Refresh();
        }

        protected static object RegistryValue(string name) =>
            Registry.CurrentUser.OpenSubKey(@"Software\MeldeRel")?.GetValue(name);

        /// <summary>Runs a test's UI part on the UI thread and hands its failure back.</summary>
        protected static void OnUiThread(Action test)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try { test(); }
                    catch (Exception e) { failure = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Starts Word's stand-in window with the add-in loaded, as the host program does, and waits
        /// until the pane has loaded its model lists. Call it on the UI thread.
        /// </summary>
        protected Word.Application StartWord()
        {
            var word = new Word.Application();
            _window = new WordWindow(word);
            _window.Show();
            WaitFor(() => Field<Button>(OllamaPane, "_btnRefresh").Enabled);
            return word;
        }

        protected OllamaControl OllamaPane => (OllamaControl)Globals.ThisAddIn.CustomTaskPanes[0].Control;

        protected static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Runs the UI's message loop until the condition holds, for at most 20 seconds.</summary>
        protected static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }
    }
}
