/*
 * Tests the licence counter, the template catalogue and the free-token claim against the service
 * classes, using the shared setup from AddInTest. The free tier allows three generations, recorded
 * in the registry value FreeTokensUsed. Templates are read only after LoadTemplatesAsync has run.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DeepSeekWordAddIn.Tests
{
    public class ServiceTests : AddInTest
    {
        [Fact]
        public async Task FreeTierCountsThreeGeneratesInTheRegistryAndRefusesTheFourth()
        {
            for (int i = 0; i < 3; i++)
                Assert.True((await LicenseManager.ConsumeTokenAsync()).success);

            // Refresh is called before Current is read, so CanGenerate is checked against the
            // three recorded uses.
            LicenseManager.Refresh();
            Assert.Equal(3, RegistryValue("FreeTokensUsed"));
            Assert.False(LicenseManager.Current.CanGenerate);

            var (success, error) = await LicenseManager.ConsumeTokenAsync();
            Assert.False(success);
            Assert.Equal("Token gratis (3) sudah habis.\nBeli token untuk terus menggunakan.", error);
        }

        [Fact]
        public async Task TemplateCatalogueIsReadWithItsPlaceholders()
        {
            await GeminiService.LoadTemplatesAsync();

            var makalah = GeminiService.Templates.Single(t => t.Id == "makalah-kampus");
            // Placeholders keep catalogue order, so index 3 below is KataPengantar.
            Assert.Equal(new[] { "Judul", "Nama", "NIM", "KataPengantar" }, makalah.Placeholders.Select(p => p.Key));
            Assert.True(makalah.Placeholders[3].IsMultiline);
            Assert.Equal(2, GeminiService.Templates.Single(t => t.Id == "surat-izin").TokenCost);
        }

        [Fact]
        public async Task ClaimingFreeTokensComesBackRefusedWithTheServersError()
        {
            var (success, message) = await LicenseManager.ClaimFreeTokenAsync("Sari", "sari@kampus.ac.id", "0812");

            Assert.False(success);
            Assert.Equal("Klaim token gratis tidak tersedia di server ini.", message);
        }
    }
}
