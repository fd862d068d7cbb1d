/*
 * Tracks whether the user is on the free tier or holds a license key, and how many generations
 * remain. The key and the free-use counter are stored under one per-user registry key. Current
 * builds LicenseInfo from them lazily and caches it until Refresh or DeactivateLicense clears the
 * cache. Validation, activation and paid token use go to the license server, whose returned token
 * counts are written into the cached object. Free-tier use is counted locally without network
 * access. A machine identifier, read from the system registry or generated and stored per user,
 * accompanies free-token claims.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace DeepSeekWordAddIn
{
    // =========================================================
    // LICENSE INFO  —  sekarang membedakan FREE vs PRO
    // =========================================================
    public class LicenseInfo
    {
        /// <summary>FREE: batas jumlah generate</summary>
        public const int FreeTierLimit = 3;

        /// <summary>
        /// Set only from the stored registry value or on successful activation. IsPro and
        /// CanGenerate both branch on it.
        /// </summary>
        public bool   HasKey         { get; set; }   // true  = PRO, false = FREE
        public string LicenseKey     { get; set; } = "";
        public string CustomerName   { get; set; } = "";
        /// <summary>
        /// Filled only by ValidateOnlineAsync, ActivateLicenseAsync or ConsumeTokenAsync. A freshly
        /// loaded PRO user has 0, so CanGenerate is false until one of those succeeds.
        /// </summary>
        public int    TokensRemaining { get; set; }
        public int    TokensTotal    { get; set; }   // Kredit token total yang dibeli
        /// <summary>
        /// Read from the registry. Example: with the limit of 3 and 1 used, FreeRemaining is 2 and
        /// CanGenerate is true; with 3 used, both block.
        /// </summary>
        public int    FreeTokensUsed { get; set; }   // berapa kali sudah generate dalam mode FREE

        /// <summary>True = mode PRO (punya license key)</summary>
        public bool IsPro => HasKey;

        /// <summary>Bisa generate? PRO berdasarkan sisa token, FREE terbatas FreeTierLimit</summary>
        public bool CanGenerate => HasKey
            ? TokensRemaining > 0          // PRO: berdasarkan sisa server
            : FreeTokensUsed < FreeTierLimit; // FREE: berdasarkan limit

        /// <summary>Sisa generate FREE (0 jika sudah habis)</summary>
        public int FreeRemaining => Math.Max(0, FreeTierLimit - FreeTokensUsed);
    }

    // =========================================================
    // LICENSE MANAGER  —  baca/tulis registry, validasi ke server
    // =========================================================
    public static class LicenseManager
    {
        // ADDIN_API_BASE points the add-in at another backend, such as a stand-in on this machine.
        internal static readonly string ApiBase =
            Environment.GetEnvironmentVariable("ADDIN_API_BASE") ?? "https://license-server.example";

        /// <summary>
        /// Holds both the license key value and the free-use counter.
        /// </summary>
        private const string RegRoot    = @"Software\MeldeRel";
        private const string RegLicKey  = "LicenseKey";
        private const string RegFreeTok = "FreeTokensUsed";
        /// <summary>
        /// Null means not loaded; the next read of Current rebuilds it from the registry.
        /// </summary>
        private static LicenseInfo _cache;

        /// <summary>
        /// Short timeout, separate from the generation client.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // API Secret ini harus sama dengan yang ada di server lisensi
        private static string GetApiSecret()
        {
            // Included in the validate, activate and consume bodies. The claim-free request does
            // not send it.
            return "YOUR_API_SECRET";
        }

        // ── Baca LicenseInfo dari registry (tanpa internet) ──
        // FALLBACK OPTIMISTIS: kalau parsing gagal pada bagian apa pun, user TETAP
        // dianggap FREE terbatas.
        public static LicenseInfo Current => _cache ?? (_cache = LoadFromRegistry());

        /// <summary>
        /// The next Current read rebuilds from the registry, which drops the server token counts
        /// until the next validation.
        /// </summary>
        public static void Refresh()
        {
            _cache = null;
        }

        /// <summary>
        /// Never throws. Any registry failure leaves the FREE default, which still carries the
        /// stored free-use count.
        /// </summary>
        private static LicenseInfo LoadFromRegistry()
        {
            // INISIALISASI DEFAULT FREE — kalau ada exception nanti, return default ini
            var info = new LicenseInfo { HasKey = false, LicenseKey = "", FreeTokensUsed = ReadFreeUsed() };
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegRoot))
                {
                    // A missing key or value gives null and keeps FREE. A whitespace-only value
                    // also counts as no key.
                    string k = key?.GetValue(RegLicKey)?.ToString();
                    if (!string.IsNullOrWhiteSpace(k))
                    {
                        info.HasKey = true;
                        info.LicenseKey = k;
                    }
                }
            }
            catch
            {
                // Abaikan error registry (mis. permission), tetap return default FREE.
            }
            return info;
        }

        // ── Validasi ke server (async, timeout 15 detik) ──
        public static async Task<bool> ValidateOnlineAsync()
        {
            // Reading Current loads from the registry on first use.
            var info = Current;
            if (!info.HasKey) return false;

            try
            {
                var body    = JsonConvert.SerializeObject(new { key = info.LicenseKey, apiSecret = GetApiSecret() });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var resp    = await _http.PostAsync($"{ApiBase}/api/license/validate", content);
                // A non-2xx status counts as invalid without reading the body.
                if (!resp.IsSuccessStatusCode) return false;

                var json  = await resp.Content.ReadAsStringAsync();
                var obj   = JObject.Parse(json);
                bool valid = obj["valid"]?.Value<bool>() == true;

                // Writes into the cached object, so later CanGenerate checks see the server's
                // counts.
                if (valid && _cache != null)
                {
                    _cache.TokensRemaining = obj["tokensRemaining"]?.Value<int>() ?? 0;
                    _cache.TokensTotal     = obj["tokensTotal"]?.Value<int>() ?? 0;
                    _cache.CustomerName    = obj["customerName"]?.ToString() ?? "";
                }

                return valid;
            }
            catch { return false; }
        }

        // ── Aktivasi: simpan key ke registry ──
        public static async Task<(bool success, string message)> ActivateLicenseAsync(string key)
        {
            // Trimmed and upper-cased before both validation and storage, so " abc-1 " is sent and
            // stored as "ABC-1".
            var normalized = (key ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(normalized))
                return (false, "Masukkan license key terlebih dahulu.");

            try
            {
                var body    = JsonConvert.SerializeObject(new { key = normalized, apiSecret = GetApiSecret() });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var resp    = await _http.PostAsync($"{ApiBase}/api/license/validate", content);
                var json    = await resp.Content.ReadAsStringAsync();
                var obj     = JObject.Parse(json);

                // Unlike ValidateOnlineAsync, this does not check the HTTP status; the body's
                // valid flag decides.
                bool valid = obj["valid"]?.Value<bool>() == true;
                if (!valid)
                    return (false, obj["message"]?.ToString() ?? "License key tidak valid.");

                // Simpan ke registry
                using (var key2 = Registry.CurrentUser.CreateSubKey(RegRoot))
                    key2?.SetValue(RegLicKey, normalized);

                // Baca FreeTokensUsed dari registry (agar FREE user yang
                // upgrade ke PRO tidak kehilangan log usage-nya)
                _cache = new LicenseInfo
                {
                    HasKey          = true,
                    LicenseKey      = normalized,
                    TokensRemaining = obj["tokensRemaining"]?.Value<int>() ?? 0,
                    TokensTotal     = obj["tokensTotal"]?.Value<int>() ?? 0,
                    CustomerName    = obj["customerName"]?.ToString() ?? "",
                    FreeTokensUsed  = ReadFreeUsed()
                };

                // A null message means success to the caller.
                return (true, null);
            }
            catch (Exception ex)
            {
                // Also catches registry write failures, which are reported with this connection
                // message.
                return (false, "Tidak dapat terhubung ke server. Periksa koneksi internet.\n" + ex.Message);
            }
        }

        // ── Deaktivasi: hapus key dari registry ──
        public static void DeactivateLicense()
        {
            // Registry errors are swallowed. The finally still clears the cache, so the next
            // Current read reflects whatever the registry now holds.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegRoot, writable: true))
                    key?.DeleteValue(RegLicKey, throwOnMissingValue: false);
            }
            catch { }
            finally { _cache = null; }
        }

        // ── Kurangi 1 token: aman untuk FREE maupun PRO ──
        // PRO  → POST /api/license/consume (wajib internet, sumber kebenaran ada di server)
        // FREE → tulis counter ke registry HKCU (offline-capable)
        public static async Task<(bool success, string error)> ConsumeTokenAsync(string action = "generate_doc")
        {
            // Like every method here, reading Current loads the cache if it is empty.
            var info = Current;

            // ── MODE FREE ──────────────────────────────────────────
            if (!info.HasKey)
            {
                // Example: with 3 used and a limit of 3, this returns the exhausted message
                // without touching the registry.
                if (info.FreeTokensUsed >= LicenseInfo.FreeTierLimit)
                    return (false, $"Token gratis ({LicenseInfo.FreeTierLimit}) sudah habis.\nBeli token untuk terus menggunakan.");

                // Naikkan counter di registry HKCU
                try
                {
                    // Stores used+1 as a DWORD, the kind ReadFreeUsed casts back to int.
                    using (var key = Registry.CurrentUser.CreateSubKey(RegRoot))
                        key?.SetValue(RegFreeTok, info.FreeTokensUsed + 1, RegistryValueKind.DWord);

                    // Keeps the cached count in step with the registry. If the write throws, the
                    // catch leaves both unchanged.
                    if (_cache != null) _cache.FreeTokensUsed++;
                }
                catch { }

                return (true, null);
            }

            // ── MODE PRO ───────────────────────────────────────────
            if (info.TokensRemaining <= 0)
                return (false, "Token habis! Silakan beli token tambahan.");

            try
            {
                // action is passed in the body next to the key and secret.
                var body    = JsonConvert.SerializeObject(new { key = info.LicenseKey, apiSecret = GetApiSecret(), action });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var resp    = await _http.PostAsync($"{ApiBase}/api/license/consume", content);
                var json    = await resp.Content.ReadAsStringAsync();
                var obj     = JObject.Parse(json);

                bool ok = obj["success"]?.Value<bool>() == true;
                if (ok)
                {
                    // The server count replaces the local one. A missing field sets it to 0, which
                    // blocks further use until revalidation.
                    if (_cache != null)
                        _cache.TokensRemaining = obj["tokensRemaining"]?.Value<int>() ?? 0;

                    return (true, null);
                }
                else
                {
                    return (false, obj["message"]?.ToString() ?? "Gagal menggunakan token.");
                }
            }
            catch
            {
                // Any exception, including a timeout or a body that is not JSON, is reported as a
                // connection problem.
                return (false, "❌ Koneksi internet diperlukan untuk menggunakan token.\nPastikan Anda terhubung ke internet.");
            }
        }

        /// <summary>
        /// Prefers MachineGuid under HKLM. Any failure there falls through to the per-user fallback
        /// below.
        /// </summary>
        public static string GetMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("MachineGuid");
                        if (val != null)
                            return val.ToString();
                    }
                }
            }
            catch { }

            // Fallback: custom persistent GUID in HKCU
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MeldeRel"))
            {
                // Generated once and stored, so later calls for the same user return the same
                // value.
                object val = key.GetValue("FallbackMachineId");
                if (val == null)
                {
                    val = Guid.NewGuid().ToString();
                    key.SetValue("FallbackMachineId", val);
                }
                return val.ToString();
            }
        }

        /// <summary>
        /// Sends the contact details and machine id, without any license key.
        /// </summary>
        public static async Task<(bool success, string message)> ClaimFreeTokenAsync(string name, string email, string whatsapp)
        {
            try
            {
                string machineId = GetMachineGuid();
                var body = JsonConvert.SerializeObject(new {
                    name = name,
                    email = email,
                    whatsapp = whatsapp,
                    machineId = machineId
                });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var resp = await _http.PostAsync($"{ApiBase}/api/claim-free", content);
                var json = await resp.Content.ReadAsStringAsync();
                var obj = JObject.Parse(json);

                // Here the HTTP status decides. The text comes from "message" on success and from
                // "error" otherwise.
                if (resp.IsSuccessStatusCode)
                {
                    return (true, obj["message"]?.ToString() ?? "Klaim berhasil.");
                }
                else
                {
                    return (false, obj["error"]?.ToString() ?? "Gagal klaim token.");
                }
            }
            catch (Exception ex)
            {
                return (false, "Kesalahan jaringan: " + ex.Message);
            }
        }

        // ── FreeTokensUsed disimpan di registry (bertahan antar sesi) ──
        private static int ReadFreeUsed()
        {
            // Returns 0 when the key or value is missing or unreadable. A stored value that is not
            // an int makes the cast throw, which also gives 0.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegRoot))
                    return (int)(key?.GetValue(RegFreeTok, 0) ?? 0);
            }
            catch { return 0; }
        }
    }
}
