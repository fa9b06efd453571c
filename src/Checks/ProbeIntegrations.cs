/*
 * Talks to a backup server's REST API over HTTPS with certificate pinning and reads lists from it.
 * VeeamClient builds an HttpClient whose validation callback accepts a certificate that passes
 * normal validation or whose SHA-256 equals the configured pin, and remembers any other
 * certificate it refuses. LoginAsync must succeed first: it tries API versions until the token
 * endpoint accepts one, then stores the bearer token and version header that GetListAsync and
 * GetInventoryAsync rely on. A refused certificate surfaces as VeeamCertException, carrying its
 * hash, subject and expiry so it can be offered for pinning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CyriRo.Checks
{
    /// <summary>The Veeam server presented a certificate that is not pinned. Carries
    /// what's needed to pin it — NEVER used to send the request.</summary>
    internal sealed class VeeamCertException : Exception
    {
        /// <summary>
        /// Holds the uppercase hex SHA-256 from Sha256, the same form the pin is compared in.
        /// </summary>
        public string Thumbprint { get; }
        public string Subject { get; }
        public DateTime NotAfter { get; }
        /// <summary>
        /// changed selects the first message, used when a pin was already configured; otherwise the
        /// second is used.
        /// </summary>
        public VeeamCertException(string host, string thumb, string subject, DateTime notAfter, bool changed)
            : base(changed
                ? "گواهی Veeam روی " + host + " با گواهی ثبت‌شده فرق دارد (شاید تمدید شده). " +
                  "اگر مطمئنید همان سرور است، دوباره «اعتماد به این گواهی» را بزنید."
                : "گواهی Veeam روی " + host + " معتبر نیست (self-signed). " +
                  "اگر این همان سرور Veeam است، «اعتماد به این گواهی» را بزنید.")
        { Thumbprint = thumb; Subject = subject; NotAfter = notAfter; }
    }

    // ====================================================================
    // Veeam Backup & Replication — REST API
    // ====================================================================
    internal sealed class VeeamClient : IDisposable
    {
        /// <summary>
        /// After LoginAsync this client carries the bearer token and version header as default
        /// headers, so one VeeamClient holds one login.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _base;
        private readonly ProbeSecrets _s;
        /// <summary>A certificate the pinning callback refused, so the probe can
        /// offer to pin it. Never used to authenticate.</summary>
        private X509Certificate2 _rejected;
        /// <summary>The version that actually authenticated.</summary>
        public string ApiVersion { get; private set; } = "";

        /// <summary>
        /// Hashes the raw DER bytes; BitConverter yields "AB-01-…", and removing the dashes leaves
        /// 64 uppercase hex characters.
        /// </summary>
        public static string Sha256(X509Certificate2 cert)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(cert.GetRawCertData())).Replace("-", "");
        }

        public VeeamClient(ProbeSecrets s)
        {
            _s = s;
            _base = "https://" + s.VeeamHost + ":" + s.VeeamPort;
            // The pin is normalized to that same form, so one pasted as "ab:01:…" or with spaces
            // still matches; a null or empty pin disables pin matching.
            string pinned = (s.VeeamCertPin ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
            var handler = new HttpClientHandler
            {
                // A self-signed Veeam cert fails normal validation, so the certificate
                // the user chose to trust is pinned: the encryption stays AND the
                // server is authenticated.
                ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
                {
                    // The rules apply in order: normal validation first, then the loopback rule,
                    // then the pin, and only after all three is a certificate refused and
                    // remembered.
                    if (errors == SslPolicyErrors.None) return true;
                    if (req.RequestUri != null && req.RequestUri.IsLoopback) return true;
                    if (cert == null) return false;
                    if (pinned != "" && Sha256(cert) == pinned) return true;
                    // Any other certificate (wrong CN, expired, replaced) is refused
                    // HERE and remembered, so the probe can offer an explicit
                    // "trust this certificate" — by pinning it.
                    _rejected = new X509Certificate2(cert);
                    return false;
                },
            };
            // The 30-second timeout applies to every request, each login attempt included.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        // Newest-to-oldest. The negotiated one is tried first once it is known and
        // the configured value wins whenever one is set.
        private static readonly string[] Versions =
            { "1.3-rev1", "1.3-rev0", "1.2-rev1", "1.2-rev0", "1.1-rev2", "1.1-rev1", "1.1-rev0" };
        /// <summary>
        /// Static and shared by all instances and keyed by base URL, so a version negotiated once
        /// is tried first by later clients for the same host and port; every access goes through a
        /// lock.
        /// </summary>
        private static readonly Dictionary<string, string> Negotiated = new Dictionary<string, string>();

        private IEnumerable<string> Candidates()
        {
            // A configured version other than empty, "auto" or "1.1-rev0" is used alone with no
            // fallback; "1.1-rev0" is treated like "auto".
            string ver = (_s.VeeamApiVersion ?? "").Trim();
            if (ver != "" && ver != "auto" && ver != "1.1-rev0")
                return new[] { ver };
            lock (Negotiated)
                if (Negotiated.TryGetValue(_base, out var known))
                    return new[] { known }.Concat(Versions.Where(x => x != known));
            return Versions;
        }

        public async Task LoginAsync()
        {
            if (string.IsNullOrEmpty(_s.VeeamUser))
                throw new InvalidOperationException(
                    "نام کاربری Veeam در فرم پروب (برگه‌ی Veeam) وارد نشده");

            // Veeam answers 400 for an API version it does not support, so try
            // each candidate and remember the one that worked.
            string lastError = "";
            foreach (string ver in Candidates())
            {
                // The body is rebuilt for each attempt because disposing the request also disposes
                // its content.
                var body = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", _s.VeeamUser },
                    { "password", _s.VeeamPass },
                });
                HttpResponseMessage resp;
                using (var req = new HttpRequestMessage(HttpMethod.Post, _base + "/api/oauth2/token") { Content = body })
                {
                    req.Headers.Add("x-api-version", ver);
                    // A send failure after the callback refused a certificate becomes
                    // VeeamCertException built from the last refused certificate; other transport
                    // failures report the inner exception's message when one exists.
                    try { resp = await _http.SendAsync(req).ConfigureAwait(false); }
                    catch (HttpRequestException) when (_rejected != null)
                    {
                        throw new VeeamCertException(_s.VeeamHost, Sha256(_rejected),
                            _rejected.Subject, _rejected.NotAfter,
                            (_s.VeeamCertPin ?? "") != "");
                    }
                    catch (HttpRequestException ex)
                    {
                        throw new InvalidOperationException("به REST API Veeam روی " + _base + " وصل نشد (" +
                            ((ex.InnerException?.Message) ?? ex.Message) + ")");
                    }
                }
                using (resp)
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        // The body must contain access_token; GetProperty throws if it is missing,
                        // and the client is then left without a token.
                        using (var doc = JsonDocument.Parse(text))
                        {
                            _http.DefaultRequestHeaders.Authorization =
                                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                                    doc.RootElement.GetProperty("access_token").GetString());
                            // Every later request needs the matching version header.
                            _http.DefaultRequestHeaders.Remove("x-api-version");
                            // Remove comes first because Add on an existing header would append a
                            // second value.
                            _http.DefaultRequestHeaders.Add("x-api-version", ver);
                            ApiVersion = ver;
                            lock (Negotiated) Negotiated[_base] = ver;
                            return;
                        }
                    }
                    // A 400 that mentions the version means "try another version";
                    // anything else is a real failure.
                    if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest
                        && text.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        lastError = Short(text);
                        continue;
                    }
                    // A 400 not mentioning "version", like a 401, counts as rejected credentials;
                    // other codes report the status and up to 200 characters of body.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                        resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        throw new InvalidOperationException("نام کاربری یا رمز Veeam پذیرفته نشد");
                    throw new InvalidOperationException("Veeam HTTP " + (int)resp.StatusCode + ": " + Short(text));
                }
            }
            // Reached only when every candidate got a version-related 400; lastError holds the
            // shortened body of the last one.
            throw new InvalidOperationException("Veeam هیچ‌کدام از نسخه‌های API را نپذیرفت: " + lastError);
        }

        /// <summary>Records out of <c>data</c> of a list endpoint, read in a single
        /// request without pagination.</summary>
        public async Task<List<JsonElement>> GetListAsync(string path)
        {
            // Relies on the Authorization and version headers set by LoginAsync.
            using (var resp = await _http.GetAsync(_base + path).ConfigureAwait(false))
            {
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException(path + ": HTTP " + (int)resp.StatusCode + " " + Short(text));
                using (var doc = JsonDocument.Parse(text))
                {
                    // Clone detaches each element from the JsonDocument, which is disposed when
                    // the using block ends.
                    var list = new List<JsonElement>();
                    // A missing or non-array data yields an empty list rather than an error.
                    if (doc.RootElement.TryGetProperty("data", out JsonElement data) && data.ValueKind == JsonValueKind.Array)
                        foreach (var e in data.EnumerateArray())
                            list.Add(e.Clone());
                    return list;
                }
            }
        }

        /// <summary>One complete pass over a paginated list, 100 records per page,
        /// until the records reach the reported total. Complete is false when the pass
        /// cannot be trusted: no data array, a missing or unparsable total, a total that
        /// moves between pages, a skip that does not match, more records than the total,
        /// an empty page before the total, more than 400 records or more than 20 pages.</summary>
        public async Task<(List<JsonElement> All, bool Complete)> GetInventoryAsync(string path)
        {
            // expected keeps the first page's total so a later page reporting a different one ends
            // the pass as incomplete. For a total of 250, skip=0 returns 100, skip=100 returns
            // 100, skip=200 returns 50, and the count reaches 250, which is complete.
            var all = new List<JsonElement>();
            int? expected = null;
            for (int page = 0; page < 20; page++)
            {
                List<JsonElement> got;
                JsonElement pagination;
                bool hasPagination;
                // before is the offset requested for this page, compared later with the skip the
                // server echoes.
                int before = all.Count;
                // skip is the number of records gathered so far, so pages follow on without gaps
                // while the total stays fixed.
                using (var resp = await _http.GetAsync(_base + path + "?limit=100&skip=" + all.Count).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException(path + ": HTTP " + (int)resp.StatusCode + " " + Short(text));
                    using (var doc = JsonDocument.Parse(text))
                    {
                        var root = doc.RootElement;
                        got = new List<JsonElement>();
                        if (!root.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
                            return (all, false);
                        foreach (var e in data.EnumerateArray())
                            got.Add(e.Clone());
                        hasPagination = root.TryGetProperty("pagination", out pagination);
                        if (hasPagination) pagination = pagination.Clone();
                    }
                }
                // Records are added before the checks below, so even an incomplete result includes
                // this page.
                all.AddRange(got);
                if (!hasPagination || !pagination.TryGetProperty("total", out JsonElement totalEl) ||
                    !totalEl.TryGetInt32(out int total) || total < 0)
                    return (all, false);
                if (expected.HasValue && expected.Value != total)
                    return (all, false);
                expected = total;
                // A missing skip is accepted; a present one must equal the requested offset.
                if (pagination.TryGetProperty("skip", out JsonElement skipEl))
                {
                    if (!skipEl.TryGetInt32(out int skip) || skip != before)
                        return (all, false);
                }
                if (all.Count == total)
                    return (all, true);
                // An empty page before the total would repeat the same request without progress;
                // for the cap, a total of 1000 stops incomplete after 500 records.
                if (all.Count > total || got.Count == 0 || all.Count > 400)
                    return (all, false);
            }
            // Reached only after twenty pages, none of which reached the total or tripped the
            // checks above.
            return (all, false);
        }

        /// <summary>
        /// Caps server text quoted in error messages at 200 characters.
        /// </summary>
        private static string Short(string s) { return s.Length > 200 ? s.Substring(0, 200) : s; }

        /// <summary>
        /// Disposing the HttpClient also disposes the handler passed to it.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }

    /// <summary>Backup health from Veeam: one status item per job and one free-space number per
    /// repository. Login and read failures, VeeamCertException included, are left to Engine.</summary>
    internal static class VeeamCheck
    {
        public static async Task<CheckResult> Run(CheckDef c, ProbeSecrets s)
        {
            var res = new CheckResult { CheckId = c.Id };
            if (string.IsNullOrEmpty(s.VeeamHost))
            {
                res.Error = "سرور Veeam در فرم پروب (برگه‌ی Veeam) تنظیم نشده";
                return res;
            }
            using (var client = new VeeamClient(s))
            {
                await client.LoginAsync().ConfigureAwait(false);

                var jobs = await client.GetInventoryAsync("/api/v1/jobs/states").ConfigureAwait(false);
                foreach (var j in jobs.All)
                {
                    string name = Text(j, "name");
                    string result = Text(j, "lastResult");
                    string lastRun = Text(j, "lastRun");
                    // None means the job has not run yet, which is not a fault.
                    string status = result == "Failed" ? "crit" : result == "Warning" ? "warn" : "ok";
                    string msg = result == "None" || result == ""
                        ? "هنوز اجرا نشده"
                        : "آخرین نتیجه: " + result + " — آخرین اجرا: " +
                          (DateTimeOffset.TryParse(lastRun, out var at) ? at.LocalDateTime.ToString("yyyy-MM-dd HH:mm") : lastRun);
                    res.Items.Add(SensorItem.StatusOf(Keys.Slug("veeam_job_", name, 64), "کار Veeam: " + name, status, msg,
                        new { last_result = result, last_run = lastRun }));
                }
                if (!jobs.Complete) res.Error = "فهرست کارهای Veeam کامل خوانده نشد";

                foreach (var r in await client.GetListAsync("/api/v1/backupInfrastructure/repositories/states").ConfigureAwait(false))
                {
                    // A repository without a capacity (e.g. offline) has no share to report.
                    if (!r.TryGetProperty("capacityGB", out var capEl) || !capEl.TryGetDouble(out double cap) || cap <= 0) continue;
                    double free = r.TryGetProperty("freeGB", out var freeEl) && freeEl.TryGetDouble(out double f) ? f : 0;
                    string name = Text(r, "name");
                    res.Items.Add(SensorItem.Number(Keys.Slug("veeam_repo_", name, 64), "فضای آزاد مخزن " + name,
                        free * 100.0 / cap, "%", 15, 7, "below",
                        new { free_gb = Math.Round(free, 1), capacity_gb = Math.Round(cap, 1) }));
                }
            }
            return res;
        }

        private static string Text(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
        }
    }
}
