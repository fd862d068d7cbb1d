// Stand-in for the local Ollama server that the add-in calls at http://localhost:11434. It lists
// the model names it is given and answers /api/generate with a document built from the request's
// prompt: no language model runs here.
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class OllamaStandIn : StandInServer
    {
        private readonly string[] _models;

        public OllamaStandIn(params string[] models) : base("http://localhost:11434/") { _models = models; }

        protected override (int Status, JObject Body) Answer(string method, string path, JObject request)
        {
            if (path == "/api/tags")
                return (200, new JObject { ["models"] = new JArray(_models.Select(m => new JObject { ["name"] = m })) });
            if (path != "/api/generate")
                return (404, new JObject { ["error"] = "404 page not found" });

            string model = (string)request["model"];
            if (!_models.Contains(model))
                return (404, new JObject { ["error"] = $"model '{model}' not found" });
            return (200, new JObject { ["response"] = Write((string)request["prompt"]) });
        }

        /// <summary>
        /// An [H1] title from the user's topic or instruction (the prompt's last line, after its
        /// last colon), then the [H2] [H3] [BODY] [QUOTE] lines that the prompt asks for, in its
        /// order, the body lines filled with the topic, then in transform mode the text given to be processed.
        /// </summary>
        private static string Write(string prompt)
        {
            string[] lines = prompt.Split('\n');
            string instruction = lines.Last(l => l.Trim().Length > 0).Trim();
            string topic = instruction.Substring(instruction.LastIndexOf(':') + 1).Trim();
            var reply = new StringBuilder().AppendLine("[H1] " + (topic.Length > 0 ? topic : instruction));

            foreach (string line in lines.Where(l => Regex.IsMatch(l, @"^\[(H2|H3|BODY|QUOTE)\]")))
                reply.AppendLine(line.StartsWith("[H") ? line.Trim() : line.Insert(line.IndexOf(']') + 1, " " + topic + ":").Trim());

            // The add-in wraps the selected text as "...diproses:\n\n<text>\n\nInstruksi: ...".
            int from = prompt.IndexOf("diproses:\n\n"), to = prompt.LastIndexOf("\n\nInstruksi:");
            if (from >= 0 && to > from)
                foreach (string line in prompt.Substring(from + 11, to - from - 11).Split('\n'))
                    reply.AppendLine("[BODY] " + line.Trim());
            return reply.ToString();
        }
    }
}
