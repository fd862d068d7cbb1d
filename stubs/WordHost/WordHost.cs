// Stand-in for Microsoft Word as the add-in's host program. It does Word's part and no more: a
// window with the stand-in document's view on the left and the add-in's task panes docked on the
// right. It creates the stand-in Application and task-pane collection, loads ThisAddIn with them
// and runs its startup, as Word's add-in loader would.
using System;
using System.Linq;
using System.Windows.Forms;
using DeepSeekWordAddIn;
using Microsoft.Office.Tools;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    public class WordWindow : Form
    {
        private readonly Word.Application _word;
        private readonly TextBox _view;
        private bool _refreshing;

        public WordWindow(Word.Application word)
        {
            _word = word;
            Text = "Dokumen - Word (stand-in)";
            Width = 1100;
            Height = 760;

            // The document view: the user's typing and selection go into Word's document and
            // Selection; what the add-in writes comes back through DocumentChange.
            _view = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, HideSelection = false, Dock = DockStyle.Fill };
            _view.TextChanged += (s, e) =>
            {
                if (_refreshing) return;
                foreach (Word.Range story in _word.ActiveDocument.StoryRanges)
                    story.Text = _view.Text;
            };
            _view.MouseUp += (s, e) => SyncSelection();
            _view.KeyUp += (s, e) => SyncSelection();
            Controls.Add(_view);

            var panes = new CustomTaskPaneCollection();
            _ = new ThisAddIn(word, panes).StartupAsync();
            foreach (var pane in panes.Where(p => p.Visible))
            {
                pane.Control.Dock = DockStyle.Right;
                pane.Control.Width = pane.Width;
                Controls.Add(pane.Control);
            }
            _view.BringToFront();

            _word.DocumentChange += () => BeginInvoke((Action)RefreshView);
            _word.Quitting += () => BeginInvoke((Action)Close);
        }

        // The view ends each paragraph with "\r\n" where the document has the one mark '\r'.
        private int ToDocument(int viewPos) => _view.Text.Substring(0, viewPos).Replace("\r\n", "\r").Length;
        private int ToView(int docPos) => docPos + _word.ActiveDocument.Text.Substring(0, docPos).Count(c => c == '\r');

        private void SyncSelection() =>
            _word.Selection.SetRange(ToDocument(_view.SelectionStart), ToDocument(_view.SelectionStart + _view.SelectionLength));

        private void RefreshView()
        {
            string text = string.Join("\r\n", _word.ActiveDocument.Paragraphs.Select(p => p.Text));
            if (text == _view.Text) return;
            _refreshing = true;
            _view.Text = text;
            _refreshing = false;
            _view.Select(ToView(_word.Selection.Start), ToView(_word.Selection.End) - ToView(_word.Selection.Start));
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new WordWindow(new Word.Application()));
        }
    }
}
