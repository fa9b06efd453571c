/*
 * Measures network health from the probe host: ICMP round trips, TCP connect time, an HTTP GET
 * with its server certificate, and general internet reachability. Each public check takes a
 * CheckDef, validates its host or parameters, and returns a CheckResult whose Items hold one
 * status item plus, when a measurement exists, a numeric item. PingMany and TcpConnect are the
 * shared measuring helpers; Ping and Internet both build on PingMany, while Tcp and Internet both
 * build on TcpConnect. The class keeps no fields, so nothing carries over between calls.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace CyriRo.Checks
{
    internal static class NetChecks
    {
        // ---- ping --------------------------------------------------------
        private static async Task<(int ok, int count, double avgMs)> PingMany(string host, int count, int timeoutMs)
        {
            // Sends count pings one after another on a single Ping instance; a timeout, a
            // non-success reply or a PingException counts as lost, and only successful replies add
            // to ok and sum.
            int ok = 0;
            double sum = 0;
            using (var ping = new Ping())
            {
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        var r = await ping.SendPingAsync(host, timeoutMs).ConfigureAwait(false);
                        if (r.Status == IPStatus.Success) { ok++; sum += r.RoundtripTime; }
                    }
                    catch (PingException) { }
                    // The 200 ms pause separates attempts and is skipped after the last one, so
                    // four pings with a 1500 ms timeout take at most about 4×1500 + 3×200 = 6600
                    // ms.
                    if (i < count - 1) await Task.Delay(200).ConfigureAwait(false);
                }
            }
            // The average covers successful replies only and is 0 when none arrived, so callers
            // must check ok before trusting avgMs; replies of 10, 14 and 18 ms out of 4 give (3,
            // 4, 14).
            return (ok, count, ok > 0 ? sum / ok : 0);
        }

        private static string Ms(double ms)
        {
            // Math.Round uses banker's rounding by default, so 12.5 becomes "12 ms" and 13.5
            // becomes "14 ms".
            return ((int)Math.Round(ms)) + " ms";
        }

        public static async Task<CheckResult> Ping(CheckDef c)
        {
            var res = new CheckResult { CheckId = c.Id };
            string host = c.Host;
            // An empty host ends the check with an error and no items.
            if (host == "") { res.Error = "دستگاه در ITM آدرس IP ندارد"; return res; }

            var r = await PingMany(host, 4, 1500).ConfigureAwait(false);
            // Integer percentage, truncated: 3 replies out of 4 gives (1×100)/4 = 25. count is
            // always 4 here, so the division never has a zero divisor.
            int loss = ((r.count - r.ok) * 100) / r.count;
            // Any loss gives warn and total loss gives crit; latency never changes this status and
            // only feeds the separate ping_ms number.
            string status = r.ok == 0 ? "crit" : (loss > 0 ? "warn" : "ok");
            string msg = r.ok == 0 ? "پاسخ نمی‌دهد" :
                         (loss > 0 ? Ms(r.avgMs) + " — " + loss + "% از دست رفت" : Ms(r.avgMs));
            res.Items.Add(SensorItem.StatusOf("ping", "پینگ", status, msg, new {
                host, sent = r.count, received = r.ok, loss_pct = loss, avg_ms = Math.Round(r.avgMs, 1) }));

            // The latency number is added only when a reply arrived, since avgMs would be 0
            // otherwise and look like a perfect result.
            if (r.ok > 0)
                res.Items.Add(SensorItem.Number("ping_ms", "تأخیر پینگ", r.avgMs, "ms", 100, 300, "above"));
            return res;
        }

        // ---- tcp ---------------------------------------------------------
        public static async Task<CheckResult> Tcp(CheckDef c)
        {
            var res = new CheckResult { CheckId = c.Id };
            string host = c.Host;
            // The port is validated before the host, so a check missing both reports the port
            // error.
            if (!int.TryParse(c.Param("port"), out int port)) { res.Error = "پورت تعریف نشده"; return res; }
            if (host == "") { res.Error = "دستگاه در ITM آدرس IP ندارد"; return res; }

            // The message carries the connect time on success or TcpConnect's reason string on
            // failure.
            var r = await TcpConnect(host, port, 4000).ConfigureAwait(false);
            string status = r.open ? "ok" : "crit";
            string msg = r.open ? "باز — " + Ms(r.ms) : "بسته (" + r.why + ")";
            // The item id includes the port, so items for different ports get different ids.
            res.Items.Add(SensorItem.StatusOf("tcp_" + port, "پورت " + port, status, msg,
                new { host, port, ms = Math.Round(r.ms) }));
            return res;
        }

        private static async Task<(bool open, double ms, string why)> TcpConnect(string host, int port, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(host, port);
                    // ConnectAsync is raced against a delay to impose the timeout; when the delay
                    // wins, the method returns "timeout" and the using block disposes the client
                    // while the attempt is still pending.
                    var done = await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false);
                    if (done != connect) return (false, sw.ElapsedMilliseconds, "timeout");
                    // Awaiting the finished task rethrows its failure, so a refused connection
                    // reaches the SocketException handler and reports its error code name, such as
                    // ConnectionRefused.
                    await connect.ConfigureAwait(false);
                    return (client.Connected, sw.ElapsedMilliseconds, "");
                }
                catch (SocketException ex) { return (false, sw.ElapsedMilliseconds, ex.SocketErrorCode.ToString()); }
                catch (Exception ex) { return (false, sw.ElapsedMilliseconds, ex.GetType().Name); }
            }
        }

        // ---- http --------------------------------------------------------
        public static Task<CheckResult> Http(CheckDef c)
        {
            // The whole check runs on a thread-pool thread because HttpWebRequest.GetResponse
            // blocks.
            return Task.Run(() =>
            {
                var res = new CheckResult { CheckId = c.Id };
                string url = c.Param("url");
                // Only absolute URIs pass; a relative or empty url returns an error with no items.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) { res.Error = "آدرس نامعتبر"; return res; }

                X509Certificate2 cert = null;
                SslPolicyErrors sslErr = SslPolicyErrors.None;
                var sw = Stopwatch.StartNew();
                int code = 0;
                string error = "";
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(uri);
                    req.Method = "GET";
                    req.Timeout = 15000;
                    req.AllowAutoRedirect = true;
                    req.UserAgent = "CyriRo/" + ProbeApi.Version;
                    // The callback stores the certificate and policy errors it last saw, so they
                    // are available after the request even when it fails; returning false on any
                    // error makes the request fail with TrustFailure.
                    req.ServerCertificateValidationCallback = (sender, cer, chain, errors) =>
                    {
                        if (cer != null) cert = new X509Certificate2(cer);
                        sslErr = errors;
                        return errors == SslPolicyErrors.None;
                    };
                    using (var resp = (HttpWebResponse)req.GetResponse())
                        code = (int)resp.StatusCode;
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse errResp)
                {
                    // A 4xx or 5xx reply arrives as a WebException carrying the response; its code
                    // is kept so the item shows, for example, 404 rather than an exception status,
                    // and the response is disposed here.
                    code = (int)errResp.StatusCode;
                    errResp.Dispose();
                }
                catch (WebException ex)
                {
                    // TrustFailure is reported with the SslPolicyErrors value captured by the
                    // callback; other failures use the WebExceptionStatus name, such as Timeout or
                    // NameResolutionFailure.
                    error = ex.Status == WebExceptionStatus.TrustFailure
                        ? "گواهی نامعتبر (" + sslErr + ")"
                        : ex.Status.ToString();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // The elapsed time covers name lookup, any followed redirects and failure paths,
                // not just the final response.
                long ms = sw.ElapsedMilliseconds;
                string id = c.Id.ToString();
                // Only codes 200–399 are ok; code stays 0 when no response arrived, which is crit.
                string status = code >= 200 && code < 400 ? "ok" : "crit";
                // A reply gives e.g. "404 — 120 ms"; with no reply the message carries the error
                // text instead.
                string msg = code > 0 ? code + " — " + Ms(ms) : "خطا: " + error;
                res.Items.Add(SensorItem.StatusOf("http_" + id, "وب: " + uri.Host, status, msg,
                    new { url, code, ms, error = error == "" ? null : error }));

                // The certificate item appears for https URLs whenever the callback saw a
                // certificate, including when validation failed, so an expired certificate still
                // yields a day count.
                if (uri.Scheme == Uri.UriSchemeHttps && cert != null)
                {
                    // NotAfter is in local time like DateTime.Now; the value is floored, so 13.9
                    // days reports as 13, and an expired certificate gives a negative number.
                    double days = (cert.NotAfter - DateTime.Now).TotalDays;
                    res.Items.Add(SensorItem.Number("ssl_days_" + id, "گواهی SSL: " + uri.Host, Math.Floor(days), "روز", 14, 5, "below",
                        new { subject = cert.Subject, issuer = cert.Issuer, not_after = cert.NotAfter.ToString("s") }));
                }
                return res;
            });
        }

        // ---- internet ----------------------------------------------------
        public static async Task<CheckResult> Internet(CheckDef c, string serverUrl)
        {
            var res = new CheckResult { CheckId = c.Id };
            // The ping targets come from the params ping1 and ping2, else the two public resolvers.
            // Both ping series start without being awaited, so they run while the DNS and TCP
            // tests proceed and are awaited further down.
            var p1 = PingMany(c.Param("ping1") ?? "4.2.2.4", 3, 1500);
            var p2 = PingMany(c.Param("ping2") ?? "8.8.8.8", 3, 1500);

            bool dnsOk = false;
            try
            {
                // Success means at least one address came back; any exception, including
                // name-not-found, leaves dnsOk false.
                var addresses = await Dns.GetHostAddressesAsync("dns-check.example").ConfigureAwait(false);
                dnsOk = addresses.Length != 0;
            }
            catch { }

            bool itmOk = false;
            double itmMs = 0;
            try
            {
                // An invalid or null serverUrl throws inside the try and leaves itmOk false;
                // Uri.Port supplies the scheme default, 443 for https, when no port is written.
                var server = new Uri(serverUrl);
                var t = await TcpConnect(server.Host, server.Port, 5000).ConfigureAwait(false);
                itmOk = t.open;
                itmMs = t.ms;
            }
            catch { }

            var a = await p1.ConfigureAwait(false);
            var b = await p2.ConfigureAwait(false);
            int ok = a.ok + b.ok;
            int sent = a.count + b.count;
            // The average is weighted by successful replies: 3 replies averaging 20 ms and 1 at 40
            // ms give (60 + 40)/4 = 25 ms.
            double avg = ok > 0 ? (a.avgMs * a.ok + b.avgMs * b.ok) / ok : 0;
            // sent is always 6, so 2 lost replies give 200/6 = 33 percent after truncation, which
            // reaches the 30 percent warn limit below.
            int loss = ((sent - ok) * 100) / sent;

            string status, msg;
            // The first matching branch wins, in order: all three tests failing, no ping replies,
            // DNS, the serverUrl connection, then slowness; so no ping with working DNS is still
            // crit, and a DNS failure masks a slow link.
            if (ok == 0 && !dnsOk && !itmOk) { status = "crit"; msg = "اینترنت قطع است"; }
            else if (ok == 0) { status = "crit"; msg = "پینگ به اینترنت نمی‌رسد"; }
            else if (!dnsOk) { status = "warn"; msg = "DNS کار نمی‌کند"; }
            else if (!itmOk) { status = "warn"; msg = "سرور ITM در دسترس نیست"; }
            else if (loss >= 30 || avg > 250) { status = "warn"; msg = "کند — " + Ms(avg) + "، " + loss + "% از دست رفت"; }
            else
            {
                status = "ok";
                msg = loss > 0 ? Ms(avg) + " — " + loss + "% از دست رفت" : Ms(avg);
            }

            res.Items.Add(SensorItem.StatusOf("internet", "اینترنت", status, msg, new {
                ping_ok = ok, ping_sent = sent, avg_ms = Math.Round(avg, 1), dns = dnsOk, itm = itmOk,
                itm_ms = itmMs, measured_at = DateTime.Now.ToString("s") }));

            // As in Ping, the latency number is added only when some reply arrived.
            if (ok > 0)
                res.Items.Add(SensorItem.Number("internet_ms", "تأخیر اینترنت", avg, "ms", 150, 400, "above"));
            return res;
        }
    }
}
