/*
 * Runs a loopback HTTP server for the tests. The constructor picks an unused port, starts an
 * HttpListener and starts a background loop that serves one request at a time. The loop records
 * each request's path and JSON body in Calls before replying with whatever Answer returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LorraVex.Player.Tests;

// The LorraVex server side of the tests: a loopback listener on 127.0.0.1 that records every call and answers it through Answer.
public sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FakeServer()
    {
        // Port 0 lets the system choose an unused port; the probe is stopped so the HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public List<(string Path, JsonObject? Body)> Calls { get; } = [];
    public Func<string, JsonObject?, (int Status, string Body)> Answer { get; set; } = (_, _) => (200, "{}");

    public List<string> Paths()
    {
        lock (Calls) return Calls.Select(call => call.Path).ToList();
    }

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which ends the serving loop.
    /// </summary>
    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            var text = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var body = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
            // RawUrl keeps the query string, so recorded paths include it.
            var path = context.Request.RawUrl ?? "";
            lock (Calls) Calls.Add((path, body));
            var (status, reply) = Answer(path, body);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            context.Response.Close();
        }
    }
}
