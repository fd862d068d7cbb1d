// Starts the stand-in servers for the add-in on this machine: Ollama at http://localhost:11434 with
// the model names given on the command line, and the backend at ADDIN_API_BASE (the setting the
// add-in reads; http://127.0.0.1:8787 when it is absent). Runs until it is stopped.
using System;
using System.Threading;

namespace Servers
{
    internal static class Program
    {
        private static void Main(string[] models)
        {
            string backendUrl = Environment.GetEnvironmentVariable("ADDIN_API_BASE") ?? "http://127.0.0.1:8787";
            using (new OllamaStandIn(models))
            using (new BackendStandIn(backendUrl))
            {
                Console.WriteLine("Ollama stand-in at http://localhost:11434, backend stand-in at " + backendUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
