/*
 * Tests that DocumentFormatter.WriteFormattedDocument turns a tagged reply into Word paragraphs,
 * stripping the [H1], [H2] and [BODY] markers and styling each line. The third argument chooses
 * the look: an academic label adds direct formatting on top of the styles, null leaves only the
 * styles, and a bibliography label takes precedence and gives its entries a hanging indent. Each
 * test builds its own Word Application and reads the result back through
 * ActiveDocument.Paragraphs.
 */
using System.Linq;
using Microsoft.Office.Interop.Word;
using Xunit;

namespace DeepSeekWordAddIn.Tests
{
    public class FormatterTests
    {
        /// <summary>
        /// The blank line between the first two entries must produce no paragraph, the CRLF ending
        /// must split like LF, and the untagged line must still come out as body text.
        /// </summary>
        private const string Reply = "[H1] Energi Terbarukan\n\n[BODY] Paragraf isi.\r\nTanpa penanda\n[H2] Bab Satu";

        private static Application WordWithSelectedText()
        {
            var word = new Application();
            word.Selection.TypeText("Teks pilihan");
            // "Teks pilihan" is 12 characters, so the range 0 to 12 selects exactly the typed
            // text.
            word.Selection.SetRange(0, 12);
            return word;
        }

        [Fact]
        public void AcademicLabelFormatsHeadingsAndBodyAfterTheSelectedText()
        {
            var word = WordWithSelectedText();

            DocumentFormatter.WriteFormattedDocument(word, Reply, "📄 Makalah Ilmiah");

            var paragraphs = word.ActiveDocument.Paragraphs;
            // The selected text stays first and the reply is written after it; the trailing empty
            // string is the paragraph left after the last line.
            Assert.Equal(new[] { "Teks pilihan", "Energi Terbarukan", "Paragraf isi.", "Tanpa penanda", "Bab Satu", "" },
                paragraphs.Select(p => p.Text));
            var h1 = paragraphs[1];
            Assert.Equal("Heading 1", h1.Style);
            Assert.Equal(WdParagraphAlignment.wdAlignParagraphCenter, h1.Format.Alignment);
            Assert.Equal(1, h1.Font.Bold);
            Assert.Equal(14, h1.Font.Size);
            foreach (var body in new[] { paragraphs[2], paragraphs[3] })
            {
                Assert.Equal("Body Text", body.Style);
                Assert.Equal(WdParagraphAlignment.wdAlignParagraphJustify, body.Format.Alignment);
                // 36 points is a half-inch first-line indent.
                Assert.Equal(36, body.Format.FirstLineIndent);
                Assert.Equal(0, body.Font.Bold);
                Assert.Equal("Times New Roman", body.Font.Name);
            }
            // The H2 line is bold like H1 but stays left-aligned rather than centred.
            Assert.Equal(1, paragraphs[4].Font.Bold);
            Assert.Equal(WdParagraphAlignment.wdAlignParagraphLeft, paragraphs[4].Format.Alignment);
        }

        [Fact]
        public void WithoutLabelOnlyTheStylesApply()
        {
            var word = new Application();

            DocumentFormatter.WriteFormattedDocument(word, Reply, null);

            var paragraphs = word.ActiveDocument.Paragraphs;
            Assert.Equal(new[] { "Heading 1", "Body Text", "Body Text", "Heading 2" }, paragraphs.Take(4).Select(p => p.Style));
            Assert.Equal("Energi Terbarukan", paragraphs[0].Text);
            Assert.All(paragraphs, p =>
            {
                Assert.Equal(0, p.Font.Bold);
                Assert.Equal(11, p.Font.Size);
                Assert.Equal(WdParagraphAlignment.wdAlignParagraphLeft, p.Format.Alignment);
                Assert.Equal(0, p.Format.FirstLineIndent);
            });
        }

        [Fact]
        public void BibliographyLabelWinsOverAcademicAndHangsItsEntries()
        {
            var word = new Application();

            DocumentFormatter.WriteFormattedDocument(word, "[H2] DAFTAR PUSTAKA\n[BODY] Sari, A. (2024). Energi.", "Daftar Pustaka Makalah");

            var paragraphs = word.ActiveDocument.Paragraphs;
            Assert.Equal(WdParagraphAlignment.wdAlignParagraphCenter, paragraphs[0].Format.Alignment);
            Assert.Equal(36, paragraphs[1].Format.LeftIndent);
            Assert.Equal(-36, paragraphs[1].Format.FirstLineIndent);
            Assert.Equal(WdLineSpacing.wdLineSpaceSingle, paragraphs[1].Format.LineSpacingRule);
        }
    }
}
