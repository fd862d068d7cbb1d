/*
 * Turns generated text into Word content at the current selection, in one of three ways: styled,
 * profiled paragraphs, raw text, or a small grey italic closing line. WriteFormattedDocument picks
 * a FormatProfile from the template label, then types each non-empty line as its own paragraph.
 * For each line, a leading marker chooses a built-in style through _styleMap, and
 * ApplyProfileFormat then sets direct font and paragraph settings over that style. Everything acts
 * through the Application's live Selection, so the caret ends after the last thing typed.
 */
using System;
using System.Windows;
using Microsoft.Office.Interop.Word;

namespace DeepSeekWordAddIn
{
    public static class DocumentFormatter
    {
        /// <summary>
        /// First-line indent for Academic body paragraphs; 36 points is half an inch.
        /// </summary>
        private const float PT_INDENT = 36f;
        /// <summary>
        /// Used twice for a hanging indent: as the left indent and, negated, as the first-line
        /// indent.
        /// </summary>
        private const float PT_HANG   = 36f;

        // =========================================================
        // PROFILE FORMATTING
        // =========================================================
        private static FormatProfile DetectProfile(string templateLabel)
        {
            // A null label, an empty label or one starting with "--" gets no profile, so only the
            // style's own formatting shows.
            if (string.IsNullOrEmpty(templateLabel) || templateLabel.StartsWith("--"))
                return FormatProfile.Default;
            // Checks run in this order and the first hit wins, so a label containing both
            // "Abstrak" and "Skripsi" becomes Abstract, not Academic. Contains is case-sensitive,
            // so "surat" in lower case falls through to Default.
            if (templateLabel.Contains("Daftar Pustaka"))
                return FormatProfile.Bibliography;
            if (templateLabel.Contains("Surat"))
                return FormatProfile.Letter;
            if (templateLabel.Contains("Abstrak"))
                return FormatProfile.Abstract;
            if (templateLabel.Contains("PPT") || templateLabel.Contains("Presentasi"))
                return FormatProfile.Presentation;
            if (templateLabel.Contains("Makalah") || templateLabel.Contains("Skripsi") ||
                templateLabel.Contains("Praktikum") || templateLabel.Contains("Proposal") ||
                templateLabel.Contains("Esai") || templateLabel.Contains("Literatur") ||
                templateLabel.Contains("Studi Kasus") || templateLabel.Contains("KKN") ||
                templateLabel.Contains("Magang"))
                return FormatProfile.Academic;
            // Any label that matches none of the fragments also ends up here.
            return FormatProfile.Default;
        }

        /// <summary>
        /// Sets direct formatting on the selection so that the next typed text uses it; it must run
        /// after set_Style, which would otherwise wipe these settings. The marker is the bracketed
        /// key found at the line's start, or null.
        /// </summary>
        private static void ApplyProfileFormat(Microsoft.Office.Interop.Word.Selection sel, string marker, FormatProfile profile)
        {
            // Default leaves the paragraph exactly as the style defines it.
            if (profile == FormatProfile.Default) return;
            // Any exception raised while setting a property is caught and ignored here. Settings
            // made before the failing one stay in place, and the caller still types the line.
            try
            {
                switch (profile)
                {
                    case FormatProfile.Academic:
                        sel.Font.Name = "Times New Roman";
                        sel.Font.Size = 12;
                        // The shared settings are applied first; each marker branch below then
                        // overrides only what differs, such as size 12 becoming 14 for [H1].
                        sel.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpace1pt5;
                        sel.ParagraphFormat.SpaceAfter = 0;
                        sel.ParagraphFormat.SpaceBefore = 0;
                        if (marker == "[H1]")
                        {
                            sel.Font.Size = 14; sel.Font.Bold = 1;
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                            sel.ParagraphFormat.FirstLineIndent = 0;
                            sel.ParagraphFormat.SpaceAfter = 12;
                        }
                        else if (marker == "[BODY]" || marker == null)
                        {
                            // This branch covers both plain lines (null marker) and [BODY] lines:
                            // justified with a 36 pt first-line indent.
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
                            sel.ParagraphFormat.FirstLineIndent = PT_INDENT;
                        }
                        else
                        {
                            // [H2], [H3] and [QUOTE] all fall here, so in this profile a quote
                            // looks like a subheading: bold, left-aligned, with 6 pt before.
                            sel.Font.Bold = 1;
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                            sel.ParagraphFormat.FirstLineIndent = 0;
                            sel.ParagraphFormat.SpaceBefore = 6;
                        }
                        break;

                    case FormatProfile.Letter:
                        sel.Font.Name = "Times New Roman";
                        sel.Font.Size = 12;
                        sel.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                        sel.ParagraphFormat.FirstLineIndent = 0;
                        sel.ParagraphFormat.SpaceAfter = 6;
                        sel.ParagraphFormat.SpaceBefore = 0;
                        // [BODY], [H3], [QUOTE] and null markers keep the shared letter settings:
                        // single spacing, left-aligned, 6 pt after.
                        if (marker == "[H1]")
                        {
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                            sel.Font.Bold = 1;
                            sel.ParagraphFormat.SpaceAfter = 12;
                        }
                        else if (marker == "[H2]")
                        {
                            sel.Font.Bold = 1;
                        }
                        break;

                    case FormatProfile.Bibliography:
                        sel.Font.Name = "Times New Roman";
                        sel.Font.Size = 12;
                        sel.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        sel.ParagraphFormat.SpaceAfter = 4;
                        sel.ParagraphFormat.SpaceBefore = 0;
                        // Only an explicit [BODY] marker gets the hanging indent; every other
                        // case, including a plain line with a null marker, is formatted as a
                        // centred bold title.
                        if (marker == "[BODY]")
                        {
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                            sel.ParagraphFormat.LeftIndent = PT_HANG;
                            // With left 36 and first line -36, each entry's first line starts at
                            // the margin and its wrapped lines sit 36 pt in.
                            sel.ParagraphFormat.FirstLineIndent = -PT_HANG;
                        }
                        else
                        {
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                            sel.ParagraphFormat.FirstLineIndent = 0;
                            sel.Font.Bold = 1;
                            sel.ParagraphFormat.SpaceAfter = 12;
                        }
                        break;

                    case FormatProfile.Presentation:
                        sel.Font.Name = "Segoe UI";
                        sel.Font.Size = 11;
                        sel.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpace1pt5;
                        sel.ParagraphFormat.SpaceAfter = 4;
                        sel.ParagraphFormat.SpaceBefore = 0;
                        sel.ParagraphFormat.FirstLineIndent = 0;
                        if (marker == "[BODY]")
                        {
                            // Only [BODY] lines are indented 21 pt; [H3], [QUOTE] and plain lines
                            // keep the shared settings and the style's own left indent.
                            sel.ParagraphFormat.LeftIndent = 21;
                        }
                        else if (marker == "[H1]")
                        {
                            sel.Font.Size = 16; sel.Font.Bold = 1;
                            sel.ParagraphFormat.SpaceAfter = 8;
                        }
                        else if (marker == "[H2]")
                        {
                            sel.Font.Size = 13; sel.Font.Bold = 1;
                            sel.ParagraphFormat.SpaceBefore = 8;
                        }
                        break;

                    case FormatProfile.Abstract:
                        sel.Font.Name = "Times New Roman";
                        sel.Font.Size = 12;
                        sel.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        sel.ParagraphFormat.SpaceAfter = 6;
                        sel.ParagraphFormat.SpaceBefore = 0;
                        sel.ParagraphFormat.FirstLineIndent = 0;
                        if (marker == "[H1]")
                        {
                            sel.Font.Size = 14; sel.Font.Bold = 1;
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                            sel.ParagraphFormat.SpaceAfter = 12;
                        }
                        else
                        {
                            // Everything except [H1], plain lines included, is justified with no
                            // first-line indent.
                            sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
                        }
                        break;
                }
            }
            catch { }
        }

        // =========================================================
        // FORMATTED DOCUMENT
        // =========================================================
        public static void WriteFormattedDocument(Microsoft.Office.Interop.Word.Application app, string text, string templateLabel)
        {
            // All writing goes through this one Selection object, and each TypeText or
            // TypeParagraph call moves it forward.
            Microsoft.Office.Interop.Word.Selection sel = app.Selection;
            FormatProfile profile = DetectProfile(templateLabel);
            // As in InsertWatermark, collapsing first keeps the selected text. A selection that
            // held text gets a new paragraph after it, so the document starts on its own line.
            bool hadText = sel.End > sel.Start;
            sel.Collapse(WdCollapseDirection.wdCollapseEnd);
            if (hadText)
                sel.TypeParagraph();

            // The text must not be null. Trim also removes the '\r' of CRLF line endings, so text
            // with either line ending splits the same way.
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                // This test runs before the marker is stripped, so a line holding only "[H1]"
                // still gives an empty Heading 1 paragraph.
                if (line.Length == 0) continue;

                // A leading marker picks the style and is removed from the text; a line without
                // one is body text with a null marker.
                string marker = null;
                // No key is a prefix of another, so at most one key can match and the order the
                // dictionary yields them in does not matter. For example, "[H2] Metode" gives
                // marker "[H2]" and text "Metode".
                foreach (string key in _styleMap.Keys)
                {
                    if (line.StartsWith(key))
                    {
                        marker = key;
                        line = line.Substring(key.Length).Trim();
                        break;
                    }
                }

                // The style comes first because setting it drops the paragraph's direct
                // formatting; the profile is applied on top of it.
                object style = _styleMap[marker ?? "[BODY]"];
                // The style name is passed by reference as an object, as the interop signature
                // requires.
                sel.set_Style(ref style);
                ApplyProfileFormat(sel, marker, profile);
                sel.TypeText(line);
                // Each line ends with a paragraph mark, so the selection always sits at the start
                // of a fresh paragraph when the next line's style is set.
                sel.TypeParagraph();
            }
        }

        // =========================================================
        // PLAIN TEXT
        // =========================================================
        public static void WritePlainText(Microsoft.Office.Interop.Word.Application app, string text, bool afterSelection)
        {
            // Unlike the other two writers, this one works on a Range copy, so the user's
            // Selection is not moved.
            Microsoft.Office.Interop.Word.Range r = app.Selection.Range;
            if (afterSelection)
            {
                r.Collapse(WdCollapseDirection.wdCollapseEnd);
                // InsertParagraphAfter widens the range to include the new mark; the second
                // collapse moves past it, so the text starts on the new line instead of joining
                // the old one.
                r.InsertParagraphAfter();
                r.Collapse(WdCollapseDirection.wdCollapseEnd);
            }
            // When afterSelection is false, this assignment replaces whatever the selection
            // covered; for a bare caret it inserts at that point.
            r.Text = text;
        }

        // =========================================================
        // WATERMARK
        // =========================================================
        public static void InsertWatermark(Microsoft.Office.Interop.Word.Application app)
        {
            Microsoft.Office.Interop.Word.Selection sel = app.Selection;
            // Collapsing to the end keeps any selected text from being overwritten. The two
            // paragraph marks leave one empty line before the note.
            sel.Collapse(WdCollapseDirection.wdCollapseEnd);
            sel.TypeParagraph();
            sel.TypeParagraph();
            // Font settings on a collapsed selection apply only to text typed after them, so the
            // existing content is unchanged.
            sel.Font.Size   = 8;
            sel.Font.Color  = WdColor.wdColorGray30;
            sel.Font.Italic = 1;
            sel.TypeText("— Dibuat dengan IxvoVo Academic (Versi Gratis). Upgrade ke Pro: wa.me/620000000000 —");
        }

        /// <summary>
        /// Maps each line marker to the name of a built-in Word style. "[BODY]" is also the
        /// fallback key for lines without a marker, so it must stay in this map. Being a static
        /// field, it is set up before any of the methods above can run.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _styleMap =
            new System.Collections.Generic.Dictionary<string, string>
        {
            { "[H1]",    "Heading 1"  },
            { "[H2]",    "Heading 2"  },
            { "[H3]",    "Heading 3"  },
            { "[QUOTE]", "Quote"      },
            { "[BODY]",  "Body Text"  }
        };
    }

    /// <summary>
    /// The formatting family that DetectProfile picks from a template's label.
    /// </summary>
    public enum FormatProfile
    {
        /// <summary>
        /// Makes ApplyProfileFormat return at once, so that only the style's formatting applies.
        /// </summary>
        Default,
        Academic,
        Letter,
        Bibliography,
        Presentation,
        Abstract
    }

    /// <summary>
    /// Plain property bag for one template; nothing in this class checks or links its values.
    /// </summary>
    public class TemplateDefinition
    {
        public string Label { get; set; }
        public int ModeIndex { get; set; }
        public string UserPrompt { get; set; }
        public string SystemPrompt { get; set; }
    }
}
