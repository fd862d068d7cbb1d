/*
 * Talks to the license backend whose address comes from LicenseManager.ApiBase. It loads the
 * selectable AI models and the document templates into static collections, runs text generation as
 * a submitted job that is then polled until done, and requests a download link for a template. All
 * calls share one HttpClient with a 300-second timeout. LoadModelsAsync should run before
 * GenerateViaBackendAsync, because a label missing from ModelMap falls back to a fixed default
 * model name. The collections are cleared and refilled in place, so callers holding a reference
 * see the new contents.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekWordAddIn
{
    public static class GeminiService
    {
        /// <summary>
        /// Every endpoint URL in this class is this value plus a path such as /api/ai/models.
        /// </summary>
        private static readonly string BaseBackendUrl; // diset di static ctor

        // ApiSecret HARUS sama dengan LicenseManager.GetApiSecret()

        private static readonly HttpClient _client;

        /// <summary>
        /// Display labels in server order. Each one is also a key of ModelMap, and LoadModelsAsync
        /// fills both together.
        /// </summary>
        public static readonly List<string> ModelLabels;
        /// <summary>
        /// Maps a display label to the model name sent as "model". A duplicate label from the
        /// server overwrites the earlier name but is added twice to ModelLabels.
        /// </summary>
        public static readonly Dictionary<string, string> ModelMap;
        
        // Template management
        public static readonly List<DocumentTemplateInfo> Templates;

        /// <summary>
        /// Runs before the first use of any member. Reading LicenseManager.ApiBase here first runs
        /// that class's static initialisation.
        /// </summary>
        static GeminiService()
        {
            BaseBackendUrl = LicenseManager.ApiBase;

            // The |= adds TLS 1.2 while keeping the protocols already enabled. This setting is
            // process-wide, so it also affects other clients.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            // One client is reused for every request in this class. The long timeout covers slow
            // backend calls.
            _client = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
            ModelLabels = new List<string>();
            ModelMap = new Dictionary<string, string>();
            Templates = new List<DocumentTemplateInfo>();
        }

        /// <summary>
        /// Sent as apiSecret in each request body built in this class.
        /// </summary>
        private static string ApiSecret() => "YOUR_API_SECRET";

        // Load dynamic model configuration from Backend
        public static async Task LoadModelsAsync()
        {
            try
            {
                // A non-success status throws from EnsureSuccessStatusCode and goes to the
                // fallback branch below.
                var resp = await _client.GetAsync($"{BaseBackendUrl}/api/ai/models");
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync();
                var obj = JObject.Parse(json);

                // Reached only once the body has parsed as JSON. A response without a "models"
                // array leaves both collections empty.
                ModelLabels.Clear();
                ModelMap.Clear();

                var arr = obj["models"] as JArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        string label = item["label"]?.ToString() ?? "";
                        string apiName = item["apiName"]?.ToString() ?? "";
                        // Entries lacking either field are skipped. For example, an item with only
                        // a label adds nothing.
                        if (!string.IsNullOrEmpty(label) && !string.IsNullOrEmpty(apiName))
                        {
                            ModelLabels.Add(label);
                            ModelMap[label] = apiName;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fallback to local default if fetch fails
                ModelLabels.Clear();
                // Uses the same model name that GenerateViaBackendAsync falls back to, so the
                // default label still resolves.
                ModelLabels.Add("🟢 Gemini Flash Lite (Murah/Gratis)");
                ModelMap["🟢 Gemini Flash Lite (Murah/Gratis)"] = "gemini-flash-lite-latest";
            }
        }

        // Generate Text via Backend
        public static async Task<(string Text, int RemainingTokens, string Error)> GenerateViaBackendAsync(
            string licenseKey, string modelLabel, string systemPrompt, string userPrompt)
        {
            string apiName;
            // A label that is unknown or not yet loaded uses the default model name instead of
            // failing.
            if (!ModelMap.TryGetValue(modelLabel, out apiName))
            {
                apiName = "gemini-flash-lite-latest";
            }

            // systemPrompt and userPrompt keep their parameter names as JSON property names.
            var payload = new { key = licenseKey, apiSecret = ApiSecret(), model = apiName, systemPrompt, userPrompt };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            try
            {
                // 1. Submit job to backend
                var submitResp = await _client.PostAsync($"{BaseBackendUrl}/api/ai/submit-job", content);
                var submitJson = await submitResp.Content.ReadAsStringAsync();
                var submitObj = JObject.Parse(submitJson);

                // The HTTP status is not checked. Any value other than a JSON true, including a
                // missing field, counts as failure.
                if (submitObj["success"]?.Value<bool>() != true)
                {
                    return (null, 0, submitObj["message"]?.ToString() ?? "Gagal mensubmit job ke backend server.");
                }

                // Token count right after submission. It is the fallback when a poll response
                // omits tokensRemaining.
                int remaining = submitObj["tokensRemaining"]?.Value<int>() ?? 0;
                string jobId = submitObj["jobId"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(jobId))
                {
                    return (null, 0, "Backend tidak mengembalikan Job ID valid.");
                }

                // 2. Polling job status
                string finalStatus;
                JObject pollObj;
                int pollRemaining;
                int polls = 0;

                // Each pass waits 3 s, then posts the job id. The method leaves by returning on
                // COMPLETED, or the loop ends on FAILED or after 100 polls.
                do
                {
                    await Task.Delay(3000); // Poll every 3 seconds

                    var pollPayload = new { key = licenseKey, apiSecret = ApiSecret(), jobId };
                    var pollContent = new StringContent(JsonConvert.SerializeObject(pollPayload), Encoding.UTF8, "application/json");
                    var pollResp = await _client.PostAsync($"{BaseBackendUrl}/api/ai/poll-job", pollContent);
                    var pollJson = await pollResp.Content.ReadAsStringAsync();
                    pollObj = JObject.Parse(pollJson);

                    // An unsuccessful poll stops at once and reports 0 tokens, dropping the count
                    // from submission.
                    if (pollObj["success"]?.Value<bool>() != true)
                    {
                        return (null, 0, pollObj["message"]?.ToString() ?? "Gagal mengecek status job.");
                    }

                    finalStatus = pollObj["status"]?.ToString() ?? "";
                    pollRemaining = pollObj["tokensRemaining"]?.Value<int>() ?? remaining;

                    // The comparison is case-sensitive. Any status other than COMPLETED or FAILED
                    // keeps polling.
                    if (finalStatus == "COMPLETED")
                    {
                        string resultText = pollObj["text"]?.ToString() ?? "";
                        return (resultText, pollRemaining, null);
                    }
                }
                // A job that never finishes ends after 100 polls (about 300 s, the client's timeout).
                while (finalStatus != "FAILED" && ++polls < 100);

                // Reached on FAILED or when the poll limit runs out. The last poll's errorMessage
                // is used, or else a generic message.
                string errorMessage = pollObj["errorMessage"]?.ToString() ?? "Terjadi kesalahan di server AI.";
                return (null, pollRemaining, errorMessage);
            }
            catch (Exception ex)
            {
                // Covers timeouts, connection failures and bodies that JObject.Parse rejects.
                return (null, 0, "Network error: " + ex.Message);
            }
        }

        // ── Templates management & usage ──
        public static async Task LoadTemplatesAsync()
        {
            try
            {
                // There is no fallback here. A failure before the Clear below leaves Templates
                // with its earlier contents.
                var resp = await _client.GetAsync($"{BaseBackendUrl}/api/templates");
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync();
                var obj = JObject.Parse(json);

                Templates.Clear();
                var arr = obj["templates"] as JArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        // Missing string fields become null, and TokenCost becomes 1 when
                        // tokenCost is absent.
                        var tmpl = new DocumentTemplateInfo
                        {
                            Id = item["id"]?.ToString(),
                            Name = item["name"]?.ToString(),
                            Description = item["description"]?.ToString(),
                            Category = item["category"]?.ToString(),
                            Icon = item["icon"]?.ToString(),
                            TokenCost = item["tokenCost"]?.Value<int>() ?? 1,
                            PreviewKey = item["previewKey"]?.ToString(),
                            PreviewUrl = item["previewUrl"]?.ToString(),
                            Placeholders = new List<TemplateField>()
                        };

                        var phArr = item["placeholders"] as JArray;
                        if (phArr != null)
                        {
                            foreach (var ph in phArr)
                            {
                                // IsMultiline is false when the key is missing.
                                tmpl.Placeholders.Add(new TemplateField
                                {
                                    Key = ph["key"]?.ToString(),
                                    Label = ph["label"]?.ToString(),
                                    Placeholder = ph["placeholder"]?.ToString(),
                                    IsMultiline = ph["isMultiline"]?.Value<bool>() ?? false
                                });
                            }
                        }

                        Templates.Add(tmpl);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console, and callers get no failure signal.
                System.Console.WriteLine("Failed to load templates: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts the license key to the template's use endpoint. On success it returns the download
        /// URL and the server's updated token count.
        /// </summary>
        public static async Task<(string DownloadUrl, int RemainingTokens, string Error)> UseTemplateAsync(string licenseKey, string templateId)
        {
            var payload = new { key = licenseKey, apiSecret = ApiSecret() };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            try
            {
                // templateId goes into the path as given, without escaping.
                var resp = await _client.PostAsync($"{BaseBackendUrl}/api/templates/{templateId}/use", content);
                var json = await resp.Content.ReadAsStringAsync();
                var obj = JObject.Parse(json);

                // As in the other calls, the body's success flag decides, not the HTTP status.
                if (obj["success"]?.Value<bool>() != true)
                {
                    string msg = obj["message"]?.ToString() ?? "Gagal mendapatkan template.";
                    return (null, 0, msg);
                }

                // A missing downloadUrl yields an empty string with no error, so callers should
                // check for empty.
                string downloadUrl = obj["downloadUrl"]?.ToString() ?? "";
                int remaining = obj["tokensRemaining"]?.Value<int>() ?? 0;

                return (downloadUrl, remaining, null);
            }
            catch (Exception ex)
            {
                return (null, 0, "Network error: " + ex.Message);
            }
        }
    }

    // Template Info model class
    public class DocumentTemplateInfo
    {
        /// <summary>
        /// Filled by LoadTemplatesAsync. Id is the path segment that UseTemplateAsync posts to.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Icon { get; set; }
        public int TokenCost { get; set; }
        public string PreviewKey { get; set; }
        public string PreviewUrl { get; set; }
        /// <summary>
        /// Never null when built by LoadTemplatesAsync. It is empty when the server sends no
        /// placeholders.
        /// </summary>
        public List<TemplateField> Placeholders { get; set; }
    }

    /// <summary>
    /// One input field of a template, read from the "placeholders" array.
    /// </summary>
    public class TemplateField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Placeholder { get; set; }
        public bool IsMultiline { get; set; }
    }
}
