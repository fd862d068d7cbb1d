using System;
using System.Diagnostics;
using System.Reflection;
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
    /// Clears the add-in's registry state around each test, and keeps the backend stand-in running
    /// at ADDIN_API_BASE (test.runsettings) for the whole run.
    /// </summary>
    public abstract class AddInTest : IDisposable
    {
        protected static readonly BackendStandIn Backend;

        // A static constructor, so the stand-in starts before the first test of any derived class.
        static AddInTest() => Backend = new BackendStandIn(Environment.GetEnvironmentVariable("ADDIN_API_BASE"));

        private WordWindow _window;

        protected AddInTest() => ClearRegistry();

        public virtual void Dispose()
        {
            _window?.Dispose();
            ClearRegistry();
        }

        private static void ClearRegistry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MeldeRel", false);
            LicenseManager.Refresh();
        }

        protected static object RegistryValue(string name) =>
            Registry.CurrentUser.OpenSubKey(@"Software\MeldeRel")?.GetValue(name);

        /// <summary>Starts Word's stand-in window with the add-in loaded, as the host program does.</summary>
        protected Word.Application StartWord()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var word = new Word.Application();
            _window = new WordWindow(word);
            _window.Show();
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
