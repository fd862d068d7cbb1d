/*
 * Fetches version data as JSON with a five-second timeout and compares latestVersion against the
 * running assembly's version. When the fetched version is newer, it opens UpdateDialog on the
 * given dispatcher, modally when the update is mandatory. Any exception is written to the console
 * and otherwise ignored, so a failed check does not reach the caller.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace DeepSeekWordAddIn
{
    public static class UpdaterService
    {
        private const string VersionApiUrl = "https://www.updates.example/api/version";

        public static async Task CheckForUpdatesAsync(Dispatcher uiDispatcher)
        {
            try
            {
                // ORs TLS 1.2 into the process-wide setting and keeps any protocols already
                // enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    HttpResponseMessage response = await http.GetAsync(VersionApiUrl);
                    if (!response.IsSuccessStatusCode) return;

                    var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                    string latestVersionStr = json["latestVersion"]?.ToString();
                    string downloadUrl = json["downloadUrl"]?.ToString();
                    string releaseNotes = json["releaseNotes"]?.ToString();
                    // A missing isMandatory key yields false.
                    bool isMandatory = json["isMandatory"]?.Value<bool>() ?? false;

                    if (string.IsNullOrEmpty(latestVersionStr) || string.IsNullOrEmpty(downloadUrl)) return;

                    // A string that is not a valid version throws here, and the catch below logs
                    // it.
                    Version latestVersion = new Version(latestVersionStr);
                    Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    System.Console.WriteLine($"Current version: {currentVersion}, Latest version: {latestVersion}, Mandatory: {isMandatory}");

                    if (latestVersion > currentVersion)
                    {
                        uiDispatcher.Invoke(() =>
                        {
                            UpdateDialog dialog = new UpdateDialog(latestVersion.ToString(), downloadUrl, releaseNotes, isMandatory);
                            
                            // Jika mandatory (darurat/wajib), tampilkan dialog sebagai Modal menggunakan ShowDialog().
                            // Jika tidak, tampilkan sebagai dialog non-modal biasa menggunakan Show().
                            if (isMandatory)
                            {
                                // Invoke waits for ShowDialog, which blocks until the dialog
                                // closes, so this method does not complete before then.
                                dialog.ShowDialog();
                            }
                            else
                            {
                                dialog.Show();
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Update check failed: " + ex.Message);
            }
        }
    }
}
