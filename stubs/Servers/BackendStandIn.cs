// Stand-in for the product's backend at the add-in's ApiBase (licence, tokens, server AI jobs and
// the template catalogue). It is a licence server, so it always refuses and makes no key; the
// server model list and the template catalogue come from the data files beside it.
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class BackendStandIn : StandInServer
    {
        private const string Refused = "License key tidak terdaftar di server ini.";

        public BackendStandIn(string baseUrl) : base(baseUrl.TrimEnd('/') + "/") { }

        protected override (int Status, JObject Body) Answer(string method, string path, JObject request)
        {
            if (path == "/api/ai/models")
                return (200, JObject.Parse(DataFile("ai-models.json")));
            if (path == "/api/templates")
                return (200, JObject.Parse(DataFile("templates.json")));
            if (path == "/api/license/validate")
                return (200, new JObject { ["valid"] = false, ["message"] = Refused });
            if (path == "/api/claim-free")
                return (403, new JObject { ["error"] = "Klaim token gratis tidak tersedia di server ini." });
            if (path == "/api/license/consume" || path == "/api/ai/submit-job" || path == "/api/ai/poll-job" ||
                path.StartsWith("/api/templates/") && path.EndsWith("/use"))
                return (200, new JObject { ["success"] = false, ["message"] = Refused });
            return (404, new JObject { ["error"] = "Tidak ditemukan." });
        }
    }
}
