// Stand-in for Microsoft Word's interop assembly (Microsoft.Office.Interop.Word). Word is the host
// program and cannot be had here, so this holds one in-memory document of paragraphs with only the
// members that the add-in and the host stand-in call, in the forms they call them. Enum values are
// Word's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public enum WdCollapseDirection { wdCollapseEnd = 0 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphJustify = 3 }
    public enum WdLineSpacing { wdLineSpaceSingle = 0, wdLineSpace1pt5 = 1 }
    public enum WdColor { wdColorAutomatic = -16777216, wdColorGray30 = 11776947 }
    public enum WdFindWrap { wdFindContinue = 1 }
    public enum WdReplace { wdReplaceAll = 2 }

    public class Application
    {
        public Application()
        {
            Documents = new Documents { Owner = this };
            ActiveDocument = Documents.Add();
        }

        public Documents Documents { get; }
        public Document ActiveDocument { get; private set; }
        public Selection Selection => ActiveDocument.Selection;
        public Window ActiveWindow { get; } = new Window();

        /// <summary>Raised after any document of this Word changes, and when another document becomes active.</summary>
        public event Action DocumentChange;
        /// <summary>Raised by Quit, so that the host can close its window.</summary>
        public event Action Quitting;

        internal void OnChanged(Document doc)
        {
            ActiveDocument = doc;
            DocumentChange?.Invoke();
        }

        public void Quit(object saveChanges, object originalFormat, object routeDocument) => Quitting?.Invoke();
    }

    public class Window
    {
        public int Hwnd { get; }
    }

    public class Documents
    {
        internal Application Owner;

        internal Document Add() => new Document { Owner = Owner };

        /// <summary>Reads the paragraphs of a .docx (word/document.xml) into a new, active document.</summary>
        public Document Open(string fileName)
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            XDocument xml;
            using (var zip = ZipFile.OpenRead(fileName))
            using (var stream = zip.GetEntry("word/document.xml").Open())
                xml = XDocument.Load(stream);
            var doc = Add();
            doc.Paragraphs.Clear();
            foreach (var p in xml.Descendants(w + "p"))
                doc.Paragraphs.Add(new Paragraph { Text = string.Concat(p.Descendants(w + "t").Select(t => t.Value)) });
            if (doc.Paragraphs.Count == 0) doc.Paragraphs.Add(new Paragraph());
            Owner.OnChanged(doc);
            return doc;
        }
    }

    /// <summary>One paragraph: its text (without the paragraph mark), style and formatting.</summary>
    public class Paragraph
    {
        public string Text { get; set; } = "";
        public string Style { get; set; } = "Normal";
        public Font Font { get; set; } = new Font();
        public ParagraphFormat Format { get; set; } = new ParagraphFormat();

        internal Paragraph Clone() =>
            new Paragraph { Text = Text, Style = Style, Font = Font.Clone(), Format = Format.Clone() };
    }

    public class Font
    {
        public string Name { get; set; } = "Calibri";
        public float Size { get; set; } = 11;
        public int Bold { get; set; }
        public int Italic { get; set; }
        public WdColor Color { get; set; } = WdColor.wdColorAutomatic;
        internal Font Clone() => (Font)MemberwiseClone();
    }

    public class ParagraphFormat
    {
        public WdParagraphAlignment Alignment { get; set; }
        public WdLineSpacing LineSpacingRule { get; set; }
        public float FirstLineIndent { get; set; }
        public float LeftIndent { get; set; }
        public float SpaceAfter { get; set; }
        public float SpaceBefore { get; set; }
        internal ParagraphFormat Clone() => (ParagraphFormat)MemberwiseClone();
    }

    /// <summary>
    /// The document is one story: each paragraph's text followed by its mark '\r'. Positions count
    /// characters in that story, as Word's Start and End do.
    /// </summary>
    public class Document
    {
        internal Document() { Selection = new Selection(this); }

        internal Application Owner;
        public List<Paragraph> Paragraphs { get; } = new List<Paragraph> { new Paragraph() };
        public Selection Selection { get; }
        public string Text => string.Concat(Paragraphs.Select(p => p.Text + "\r"));
        public IEnumerable StoryRanges => new[] { new Range(this, 0, Text.Length) };

        /// <summary>The paragraph that holds the position, and the position's offset in it.</summary>
        internal Paragraph ParagraphAt(int pos, out int index, out int offset)
        {
            for (index = 0; index < Paragraphs.Count - 1 && pos > Paragraphs[index].Text.Length; index++)
                pos -= Paragraphs[index].Text.Length + 1;
            offset = Math.Min(pos, Paragraphs[index].Text.Length);
            return Paragraphs[index];
        }

        /// <summary>
        /// Replaces [start, end) with text; '\r' or '\n' in it starts a new paragraph, which carries on
        /// the formatting of the paragraph it came from. The last mark of the document is never removed.
        /// Returns the end of the new text; the selection moves with the text around it.
        /// </summary>
        internal int Replace(int start, int end, string text)
        {
            text = (text ?? "").Replace("\r\n", "\r").Replace('\n', '\r');
            end = Math.Min(end, Text.Length - 1);
            var first = ParagraphAt(start, out int fi, out int fo);
            var last = ParagraphAt(end, out int li, out int lo);
            string[] parts = (first.Text.Substring(0, fo) + text + last.Text.Substring(lo)).Split('\r');
            var made = parts.Select((t, i) => i == parts.Length - 1 ? last : first.Clone()).ToList();
            for (int i = 0; i < parts.Length; i++) made[i].Text = parts[i];
            Paragraphs.RemoveRange(fi, li - fi + 1);
            Paragraphs.InsertRange(fi, made);

            int newEnd = start + text.Length, delta = newEnd - end;
            int Map(int p, int inside) => p < start ? p : p >= end ? p + delta : inside;
            Selection.Start = Map(Selection.Start, start);
            Selection.End = Map(Selection.End, newEnd);
            Owner?.OnChanged(this);
            return newEnd;
        }
    }

    public class Range
    {
        internal Range(Document doc, int start, int end) { Document = doc; Start = start; End = end; }

        internal Document Document;
        public int Start { get; internal set; }
        public int End { get; internal set; }

        public string Text
        {
            get => Document.Text.Substring(Start, End - Start);
            set => End = Document.Replace(Start, End, value);
        }

        public void Collapse(WdCollapseDirection direction)
        {
            if (direction == WdCollapseDirection.wdCollapseEnd) Start = End;
            else End = Start;
        }

        /// <summary>Adds a paragraph mark after the range, and the range grows to hold it.</summary>
        public void InsertParagraphAfter() => End = Document.Replace(End, End, "\r");

        public Find Find => new Find(this);
        public Range NextStoryRange => null;
    }

    /// <summary>The selection of the document's window: a range that typing moves.</summary>
    public class Selection : Range
    {
        internal Selection(Document doc) : base(doc, 0, 0) { }

        /// <summary>As in Word, a collapsed selection's text is the character after the cursor.</summary>
        public new string Text => Start == End ? Document.Text.Substring(Start, 1) : base.Text;

        public Range Range => new Range(Document, Start, End);
        public Font Font => Document.ParagraphAt(Start, out _, out _).Font;
        public ParagraphFormat ParagraphFormat => Document.ParagraphAt(Start, out _, out _).Format;

        public void SetRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        public void TypeText(string text) => Start = End = Document.Replace(Start, End, text);
        public void TypeParagraph() => TypeText("\r");

        /// <summary>Gives the paragraph the style and drops its direct formatting, as Word does.</summary>
        public void set_Style(ref object style)
        {
            var p = Document.ParagraphAt(Start, out _, out _);
            p.Style = style.ToString();
            p.Font = new Font();
            p.Format = new ParagraphFormat();
        }
    }

    public class Find
    {
        private readonly Range _range;
        internal Find(Range range) { _range = range; }

        public string Text { get; set; }
        public Replacement Replacement { get; } = new Replacement();
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchWildcards { get; set; }
        public bool MatchSoundsLike { get; set; }
        public bool MatchAllWordForms { get; set; }
        public bool Forward { get; set; }
        public WdFindWrap Wrap { get; set; }
        public bool Format { get; set; }

        public void ClearFormatting() { }

        /// <summary>Finds Text in the range's story; with wdReplaceAll replaces every match by Replacement.Text.</summary>
        public bool Execute(ref object findText, ref object matchCase, ref object matchWholeWord,
            ref object matchWildcards, ref object matchSoundsLike, ref object matchAllWordForms,
            ref object forward, ref object wrap, ref object format, ref object replaceWith,
            ref object replace, ref object matchKashida, ref object matchDiacritics,
            ref object matchAlefHamza, ref object matchControl)
        {
            var doc = _range.Document;
            var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int at = doc.Text.IndexOf(Text, comparison);
            bool found = at >= 0;
            while (at >= 0 && Equals(replace, WdReplace.wdReplaceAll))
            {
                int next = doc.Replace(at, at + Text.Length, Replacement.Text);
                at = doc.Text.IndexOf(Text, next, comparison);
            }
            return found;
        }
    }

    public class Replacement
    {
        public string Text { get; set; }
        public void ClearFormatting() { }
    }
}
