/*
 * The probe's side of the ITM server API: enrollment with a one-time code, fetching the check list
 * and pushing results. Every call sends the probe token as a bearer header. A reply other than 2xx
 * becomes ApiException with its status code and the server's message; timeouts and network
 * failures are left as they are, for the caller to describe. ProbeUpdates records an update the
 * server offers; nothing is downloaded.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyriRo
{
    internal sealed class ApiException : Exception
    {
        public int Code { get; }
        public ApiException(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>What GET /api/probe/config answers.</summary>
    internal sealed class ServerConfig
    {
        public int PollSeconds { get; set; }
        public List<CheckDef> Checks { get; set; } = new List<CheckDef>();
        public ProbeUpdate Update { get; set; }
    }

    internal sealed class ProbeUpdate
    {
        public string Version { get; set; }
    }

    internal sealed class ProbeApi
    {
        public const string Version = "1.0.0";
        /// <summary>One client for the process; Engine makes a ProbeApi every tick.</summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string _server;
        private readonly string _token;

        public ProbeApi(string server, string token)
        {
            _server = (server ?? "").TrimEnd('/');
            _token = token;
        }

        /// <summary>Trades a one-time code from ITM for the probe's token.</summary>
        public async Task<string> EnrollAsync(string code, CancellationToken ct)
        {
            string text = await SendAsync(HttpMethod.Post, "/api/probe/enroll", new { code }, ct).ConfigureAwait(false);
            using (var doc = JsonDocument.Parse(text))
                return doc.RootElement.GetProperty("token").GetString();
        }

        public async Task<ServerConfig> ConfigAsync(CancellationToken ct)
        {
            string text = await SendAsync(HttpMethod.Get, "/api/probe/config", null, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<ServerConfig>(text, Store.Json);
        }

        public Task PushAsync(List<CheckResult> batch, CancellationToken ct)
        {
            return SendAsync(HttpMethod.Post, "/api/probe/results", batch, ct);
        }

        private async Task<string> SendAsync(HttpMethod method, string path, object body, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(method, _server + path))
            {
                if (!string.IsNullOrEmpty(_token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                if (body != null)
                    req.Content = new StringContent(JsonSerializer.Serialize(body, Store.Json), Encoding.UTF8, "application/json");
                using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) throw new ApiException((int)resp.StatusCode, ServerMessage(text));
                    return text;
                }
            }
        }

        /// <summary>The "error" of a JSON reply, else the reply's text.</summary>
        private static string ServerMessage(string text)
        {
            try
            {
                using (var doc = JsonDocument.Parse(text))
                    if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e))
                        return e.ToString();
            }
            catch (JsonException) { }
            return text;
        }
    }

    internal static class ProbeUpdates
    {
        private static readonly HashSet<string> _seen = new HashSet<string>();

        /// <summary>Logs an offered version other than ours, once per version.</summary>
        public static void Record(ProbeUpdate update)
        {
            string v = update?.Version;
            if (string.IsNullOrEmpty(v) || v == ProbeApi.Version) return;
            lock (_seen)
                if (!_seen.Add(v)) return;
            Log.Write("update offered: v" + v + " (running v" + ProbeApi.Version + ")");
        }
    }
}
