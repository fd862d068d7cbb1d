// Shared part of the stand-in servers (Ollama and the product's backend): an HTTP listener on this
// machine that answers each request with JSON and keeps the list of requests it served.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public abstract class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected StandInServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>"METHOD /path" of each request served, oldest first.</summary>
        public List<string> Requests { get; } = new List<string>();

        protected static string DataFile(string name) =>
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));

        protected abstract (int Status, JObject Body) Answer(string method, string path, JObject request);

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }   // the listener was stopped

                string method = context.Request.HttpMethod, path = context.Request.Url.AbsolutePath;
                lock (Requests) Requests.Add(method + " " + path);
                Console.WriteLine(method + " " + path);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var (status, answer) = Answer(method, path, body.Length > 0 ? JObject.Parse(body) : new JObject());

                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
