using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Word = Microsoft.Office.Interop.Word;

namespace DeepSeekWordAddIn
{
    /// <summary>
    /// The add-in's start. Word's add-in loader hands in its Application and its task-pane
    /// collection, and Globals.ThisAddIn is set here as the loader's generated code would.
    /// </summary>
    public class ThisAddIn
    {
        // A delegate rather than a field of the WPF pane's type: Mono cannot load a class that
        // holds a WPF type, and the Windows Forms pane has to start without WPF.
        private Action _refreshWpfLicenseUI;

        public ThisAddIn(Word.Application application, CustomTaskPaneCollection customTaskPanes)
        {
            Application = application;
            CustomTaskPanes = customTaskPanes;
            Globals.ThisAddIn = this;
        }

        public Word.Application Application { get; }
        public CustomTaskPaneCollection CustomTaskPanes { get; }

        /// <summary>
        /// What Word calls when it loads the add-in: adds both task panes, then validates a stored
        /// key and refreshes the panes' licence display.
        /// </summary>
        public async Task StartupAsync()
        {
            var ollamaPane = new OllamaControl();
            CustomTaskPanes.Add(ollamaPane, "IxvoVo Academic").Visible = true;
            try
            {
                AddWpfPane();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("WPF task pane failed: " + ex.Message);
            }

            await LicenseManager.ValidateOnlineAsync();
            ollamaPane.RefreshLicenseUI();
            _refreshWpfLicenseUI?.Invoke();
        }

        private void AddWpfPane()
        {
            var wpfPane = new NorveToTaskPaneWpf();
            var paneHost = new UserControl();
            paneHost.Controls.Add(new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = wpfPane });
            CustomTaskPanes.Add(paneHost, "NorveTo Academic").Visible = true;
            _refreshWpfLicenseUI = wpfPane.RefreshLicenseUI;
        }
    }

    public static class Globals
    {
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}
