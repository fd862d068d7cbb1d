/*
 * Tests add-in startup and the licence and template-data dialogs, each run through OnUiThread.
 * Dialogs are opened with Show rather than ShowDialog so the test can fill in and click their
 * controls and read their labels back through Field, and they are disposed by using.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Xunit;

namespace DeepSeekWordAddIn.Tests
{
    public class StartupAndDialogTests : AddInTest
    {
        [Fact]
        public void StartupAddsTheFormsPaneEvenThoughTheWpfPaneCannotLoad() => OnUiThread(() =>
        {
            var word = new Microsoft.Office.Interop.Word.Application();
            var panes = new CustomTaskPaneCollection();
            var addIn = new ThisAddIn(word, panes);

            // Startup must finish synchronously: the task is already complete when StartupAsync
            // returns, even though the WPF pane fails to load and only the Forms pane is added.
            Assert.True(addIn.StartupAsync().IsCompleted);

            Assert.Same(addIn, Globals.ThisAddIn);
            var pane = Assert.Single(panes);
            Assert.IsType<OllamaControl>(pane.Control);
            Assert.True(pane.Visible);
            // No token has been consumed in this test, so the label shows all three free tokens
            // left.
            Assert.Equal("🆓 3/3 token gratis tersisa", Field<Label>(pane.Control, "_lblUsageInfo").Text);
        });

        [Fact]
        public void LicenceDialogShowsTheFreeStateForAFreeUser() => OnUiThread(() =>
        {
            // One consumed token makes the dialog show 2/3; with no licence, deactivate is
            // disabled and the promo panel is visible.
            LicenseManager.ConsumeTokenAsync().Wait();

            using (var dialog = new LicenseDialog())
            {
                dialog.Show();
                Assert.Equal("FREE", Field<Label>(dialog, "_lblTierBadge").Text);
                Assert.Equal("2/3  token gratis", Field<Label>(dialog, "_lblTokenDisplay").Text);
                Assert.Equal("", Field<Label>(dialog, "_lblStatus").Text);
                Assert.False(Field<Button>(dialog, "_btnDeactivate").Enabled);
                Assert.True(Field<Panel>(dialog, "_promoPanel").Visible);
            }
        });

        [Fact]
        public void ActivatingAKeyIsRefusedWithTheServersMessageAndStoresNothing() => OnUiThread(() =>
        {
            using (var dialog = new LicenseDialog())
            {
                dialog.Show();
                Field<TextBox>(dialog, "_txtKey").Text = "NRV-1234-ABCD";
                Field<Button>(dialog, "_btnActivate").PerformClick();
                // Activation runs asynchronously; the caption returning to its idle text marks
                // that the attempt has finished.
                WaitFor(() => Field<Button>(dialog, "_btnActivate").Text == "Aktifkan License Key");

                Assert.Equal("❌  License key tidak terdaftar di server ini.", Field<Label>(dialog, "_lblStatus").Text);
            }
            // A refused key leaves no LicenseKey value in the registry, and the user stays
            // non-Pro.
            Assert.Null(RegistryValue("LicenseKey"));
            Assert.False(LicenseManager.Current.IsPro);
        });

        [Fact]
        public void TemplateDataDialogDropsUntouchedPlaceholdersAndListsValuesInFieldOrder() => OnUiThread(() =>
        {
            var fields = new List<TemplateField>
            {
                new TemplateField { Key = "Judul", Label = "Judul Makalah", Placeholder = "Contoh: Energi" },
                new TemplateField { Key = "Nama", Label = "Nama Penulis", Placeholder = "Nama lengkap" },
                new TemplateField { Key = "NIM", Label = "NIM", Placeholder = "" },
            };
            using (var dialog = new TemplateDataDialog("Makalah Kampus", fields))
            {
                dialog.Show();
                var boxes = Field<Dictionary<string, TextBox>>(dialog, "_textBoxes");
                // NIM is set before Judul, but the block lists them in field order; the
                // surrounding spaces are trimmed.
                boxes["NIM"].Text = " 12345 ";
                boxes["Judul"].Text = "Energi Surya";
                Field<Button>(dialog, "_btnGenerate").PerformClick();

                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // Nama was never typed into, so it is collected as empty rather than as its hint
                // text.
                Assert.Equal("", dialog.CollectedData["Nama"]);
                Assert.Equal("12345", dialog.CollectedData["NIM"]);
                // The empty Nama is left out of the block; carriage returns are removed so the
                // split works for either line ending.
                Assert.Equal(new[]
                {
                    "", "", "=== DATA PENULIS / DOKUMEN ===", "Judul Makalah: Energi Surya", "NIM: 12345",
                    "=== GUNAKAN DATA DI ATAS DALAM DOKUMEN. Jangan gunakan placeholder [nama], [NIM], dsb. ===", ""
                }, dialog.BuildDataBlock().Replace("\r", "").Split('\n'));
            }
        });
    }
}
