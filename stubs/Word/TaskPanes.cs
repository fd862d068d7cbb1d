// Stand-in for the add-in loader's custom task panes (Microsoft.Office.Tools). The add-in adds its
// panes here and the host stand-in lays out the visible ones beside the document.
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        public UserControl Control { get; internal set; }
        public string Title { get; internal set; }
        public bool Visible { get; set; }
        public int Width { get; set; }
    }

    public class CustomTaskPaneCollection : List<CustomTaskPane>
    {
        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane { Control = control, Title = title, Width = control.Width };
            Add(pane);
            return pane;
        }
    }
}
