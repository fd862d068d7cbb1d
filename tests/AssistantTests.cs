using System.Linq;
using System.Windows.Forms;
using Servers;
using Xunit;

namespace DeepSeekWordAddIn.Tests
{
    /// <summary>The AI Assistant in the Windows Forms pane, with the Ollama stand-in running.</summary>
    public class AssistantTests : AddInTest
    {
        /// <summary>
        /// A field initializer, so it runs before the base constructor and is already listening
        /// when StartWord makes the pane load its model list from /api/tags.
        /// </summary>
        private readonly OllamaStandIn _ollama = new OllamaStandIn("llama3.2:3b", "qwen2.5:1.5b");

        public override void Dispose()
        {
            _ollama.Dispose();
            base.Dispose();
        }

        private string Status => Field<Label>(OllamaPane, "_lblStatus").Text;

        private void Run(string instruction)
        {
            // Appends rather than replaces, so any text already in the box stays in the prompt.
            Field<TextBox>(OllamaPane, "_txtPrompt").Text += instruction;
            Field<Button>(OllamaPane, "_btnRun").PerformClick();
            // The Run button being enabled again is taken as the end of the run.
            WaitFor(() => Field<Button>(OllamaPane, "_btnRun").Enabled);
        }

        [Fact]
        public void GenerateWritesTheReplyFormattedByTheTemplateThenTheWatermark() => OnUiThread(() =>
        {
            var word = StartWord();
            Field<ComboBox>(OllamaPane, "_cmbTemplate").SelectedItem = "📄 Makalah Ilmiah";
            // Choosing the template is expected to switch the mode combo to its second entry.
            Assert.Equal(1, Field<ComboBox>(OllamaPane, "_cmbMode").SelectedIndex);

            Field<TextBox>(OllamaPane, "_txtPrompt").Text += "Energi Terbarukan";
            Field<Button>(OllamaPane, "_btnRun").PerformClick();
            // A model reload during the run would rebuild the provider list and hide the progress bar.
            Assert.False(Field<Button>(OllamaPane, "_btnRefresh").Enabled);
            WaitFor(() => Field<Button>(OllamaPane, "_btnRun").Enabled);

            // One free use is expected to be spent: the status shows two left and the registry
            // counts one.
            Assert.Equal("✓ Selesai!  Sisa token: 2", Status);
            Assert.Equal(1, RegistryValue("FreeTokensUsed"));
            var paragraphs = word.ActiveDocument.Paragraphs;
            var title = paragraphs[0];
            Assert.Equal(("Energi Terbarukan", "Heading 1", 14f, 1), (title.Text, title.Style, title.Font.Size, title.Font.Bold));
            var abstrak = paragraphs.First(p => p.Text == "Abstrak");
            Assert.Equal(("Heading 2", 1), (abstrak.Style, abstrak.Font.Bold));
            Assert.Contains(paragraphs, p => p.Style == "Body Text" && p.Text.StartsWith("Energi Terbarukan:") && p.Format.FirstLineIndent == 36);
            var watermark = paragraphs.Last();
            Assert.StartsWith("— Dibuat dengan IxvoVo Academic (Versi Gratis)", watermark.Text);
            Assert.Equal((8f, 1), (watermark.Font.Size, watermark.Font.Italic));
        });

        [Fact]
        public void TransformInsertsThePlainReplyAfterTheSelectedText() => OnUiThread(() =>
        {
            var word = StartWord();
            word.Selection.TypeText("Surya adalah sumber energi.");
            // 0 to 27 covers the whole first paragraph, without its mark.
            word.Selection.SetRange(0, 27);
            Field<CheckBox>(OllamaPane, "_chkFormat").Checked = false;
            Assert.True(Field<CheckBox>(OllamaPane, "_chkInsert").Checked);

            Run("Ringkas teks ini");

            var texts = word.ActiveDocument.Paragraphs.Select(p => p.Text).ToList();
            // With formatting off, the markers stay. The [H1] text is the whole instruction,
            // because it has no colon, and the [BODY] text is the selection the prompt wrapped.
            Assert.Equal(new[] { "Surya adalah sumber energi.", "[H1] Ringkas teks ini", "[BODY] Surya adalah sumber energi." }, texts.Take(3));
            Assert.StartsWith("— Dibuat dengan", texts.Last());
            Assert.Equal("✓ Selesai!  Sisa token: 2", Status);
        });

        [Fact]
        public void HarmlessMistakesWarnAndSpendNothing() => OnUiThread(() =>
        {
            var word = StartWord();
            Run("   ");
            Assert.Equal("⚠ Isi instruksi atau pilih template terlebih dahulu.", Status);

            Run("Parafrase teks ini");
            Assert.Equal("⚠ Pilih teks di dokumen Word terlebih dahulu.", Status);

            // A cursor inside a paragraph selects nothing, though Selection.Text is the next character.
            word.Selection.TypeText("Surya adalah sumber energi.");
            word.Selection.SetRange(9, 9);
            // Prompt text accumulates across Run calls, so the instruction here is still "
            // Parafrase teks ini" and only the missing selection is reported.
            Run("");
            Assert.Equal("⚠ Pilih teks di dokumen Word terlebih dahulu.", Status);

            Assert.Equal("Surya adalah sumber energi.", word.ActiveDocument.Text.Trim());
            Assert.Null(RegistryValue("FreeTokensUsed"));
            Assert.DoesNotContain("POST /api/generate", _ollama.Requests);
        });

        [Fact]
        public void ServerProviderIsRefusedToAFreeUserBeforeAnyCall() => OnUiThread(() =>
        {
            var word = StartWord();
            Field<ComboBox>(OllamaPane, "_cmbMode").SelectedIndex = 1;
            Field<ComboBox>(OllamaPane, "_cmbProvider").SelectedItem = "🟣 Gemini Pro (Server)";

            Run("Energi Terbarukan");

            Assert.Equal("⛔ Gemini AI hanya tersedia untuk pengguna bertoken.\nKlik 🔑 Lisensi untuk beli token.", Status);
            Assert.DoesNotContain(Backend.Requests, r => r.StartsWith("POST /api/ai/"));
            Assert.Equal("", word.ActiveDocument.Text.Trim());
        });

        [Fact]
        public void ModelListFollowsWhetherOllamaRuns() => OnUiThread(() =>
        {
            StartWord();
            Assert.Equal(new object[] { "llama3.2:3b", "qwen2.5:1.5b" }, Field<ComboBox>(OllamaPane, "_cmbModel").Items.Cast<object>());
            OllamaPane.SetModelName("qwen2.5:1.5b");
            // A name not in the list leaves the earlier choice selected.
            OllamaPane.SetModelName("tidak-ada");
            Assert.Equal("qwen2.5:1.5b", OllamaPane.GetModelName());

            _ollama.Dispose();
            // With Ollama gone, a refresh is expected to show the warning and a placeholder model,
            // while still offering the server provider.
            Field<Button>(OllamaPane, "_btnRefresh").PerformClick();
            WaitFor(() => Status.StartsWith("⚠"));

            Assert.Equal("⚠ Ollama tidak ditemukan. (Cek Provider Server)", Status);
            Assert.Equal("Ollama tidak terdeteksi", Field<ComboBox>(OllamaPane, "_cmbModel").SelectedItem);
            Assert.Contains("🟣 Gemini Pro (Server)", Field<ComboBox>(OllamaPane, "_cmbProvider").Items.Cast<string>());
        });
    }
}
