/*
 * The network and system checks on this machine only (127.0.0.0/8). tests/run.sh runs the suite in
 * a network namespace of its own, so the internet check's DNS lookup finds no network and a test
 * may silence ICMP echo replies there without touching the machine's own network.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CyriRo.Checks;
using Microsoft.Win32;
using Xunit;

namespace CyriRo.Tests
{
    public class NetAndSystemTests
    {
        private static CheckDef Def(string type, string host = "", params string[] param) => new CheckDef
        {
            Id = 3, Type = type, Host = host,
            Params = Enumerable.Range(0, param.Length / 2).ToDictionary(i => param[2 * i], i => param[2 * i + 1]),
        };

        [Fact]
        public async Task Ping_loopback_answers_and_empty_host_is_an_error()
        {
            // Loopback answers echo requests, so the result is expected to be ok and to carry a
            // ping_ms item.
            var r = await NetChecks.Ping(Def("ping", "127.0.0.1"));
            Assert.Equal("ok", r.Worst);
            Assert.Contains(r.Items, i => i.Id == "ping_ms");
            // With no host the check returns an error result with no items instead of pinging.
            r = await NetChecks.Ping(Def("ping"));
            Assert.Equal("دستگاه در ITM آدرس IP ندارد", r.Error);
            Assert.Empty(r.Items);
        }

        [Fact]
        public async Task Tcp_open_closed_and_no_port()
        {
            // Port 0 lets the OS choose a free port. LocalEndpoint is read after Start to learn
            // the real number, which becomes the "port" param.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            Assert.Equal("ok", (await NetChecks.Tcp(Def("tcp", "127.0.0.1", "port", port))).Items.Single().Status);
            // Once the listener stops, nothing accepts on that port, so the same definition must
            // now yield crit with the closed text.
            listener.Stop();
            var closed = (await NetChecks.Tcp(Def("tcp", "127.0.0.1", "port", port))).Items.Single();
            Assert.Equal("crit", closed.Status);
            Assert.StartsWith("بسته (", (string)closed.Value);
            // Leaving out the port param gives an error result rather than an item.
            Assert.Equal("پورت تعریف نشده", (await NetChecks.Tcp(Def("tcp", "127.0.0.1"))).Error);
        }

        [Fact]
        public async Task Http_codes_and_invalid_url()
        {
            int port = StandIn.FreePort();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                // Serves exactly two requests on a background thread, one for each Http call
                // below. /up gets 200 and any other path gets 404.
                var serve = Task.Run(() =>
                {
                    for (int n = 0; n < 2; n++)
                    {
                        var ctx = http.GetContext();
                        ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/up" ? 200 : 404;
                        ctx.Response.Close();
                    }
                });
                var up = await NetChecks.Http(Def("http", "", "url", "http://127.0.0.1:" + port + "/up"));
                Assert.Equal("ok", up.Items.Single().Status);
                var missing = (await NetChecks.Http(Def("http", "", "url", "http://127.0.0.1:" + port + "/gone"))).Items.Single();
                Assert.Equal("crit", missing.Status);
                Assert.StartsWith("404 — ", (string)missing.Value);
                // Awaiting here rethrows any failure from the serving thread and makes sure both
                // requests were answered before the listener is disposed.
                await serve;
            }
            // No server is needed here, because an unparsable URL is reported as an error before
            // any request.
            Assert.Equal("آدرس نامعتبر", (await NetChecks.Http(Def("http", "", "url", "not a url"))).Error);
        }

        [Fact]
        public async Task Http_self_signed_certificate_is_invalid_but_counted()
        {
            using (var data = new TempData())
            using (var tls = new StandIn("veeam_server.py", "--data " + data.File("v.json", "{}")))
            {
                // Two items are expected: first a crit item for the rejected certificate, then a
                // certificate-days item whose Id ends with the definition's Id 3 and whose value
                // is 29.0.
                var r = await NetChecks.Http(Def("http", "", "url", "https://127.0.0.1:" + tls.Port + "/"));
                Assert.Equal("crit", r.Items[0].Status);
                Assert.StartsWith("خطا: گواهی نامعتبر (", (string)r.Items[0].Value);
                Assert.Equal("ssl_days_3", r.Items[1].Id);
                Assert.Equal(29.0, (double)r.Items[1].Value);
            }
        }

        [Fact]
        public async Task Internet_without_dns_warns_and_without_anything_is_down()
        {
            // The listener gives the check a reachable loopback server address for the first run.
            // It is stopped before the second run.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string server = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            var def = Def("internet", "", "ping1", "127.0.0.1", "ping2", "127.0.0.1");
            var r = await NetChecks.Internet(def, server);
            Assert.Equal("DNS کار نمی‌کند", r.Items[0].Value);
            Assert.Equal("warn", r.Items[0].Status);
            Assert.Equal("internet_ms", r.Items[1].Id);
            listener.Stop();

            // Writing 1 to this sysctl makes the kernel ignore ICMP echo requests, so both ping
            // targets go silent. With the server stopped too, a single crit item is expected. The
            // finally writes 0 back even if the check throws, so later ping tests still get
            // replies.
            const string echo = "/proc/sys/net/ipv4/icmp_echo_ignore_all";
            File.WriteAllText(echo, "1");
            try { r = await NetChecks.Internet(def, server); }
            finally { File.WriteAllText(echo, "0"); }
            Assert.Equal("اینترنت قطع است", r.Items.Single().Value);
            Assert.Equal("crit", r.Worst);
        }

        [Fact]
        public async Task System_reports_pending_reboot_and_failed_sections_in_order()
        {
            // Two service names are passed in one comma-separated param value.
            var def = Def("system", "", "services", "cron, Print Spooler");
            var r = await SystemCheck.Run(def);
            // The RebootPending key does not exist yet, so pending_reboot starts as ok.
            Assert.Equal("ok", r.Items.Single(i => i.Id == "pending_reboot").Status);
            // WMI and the service manager are not implemented by Mono; each failed section says so.
            Assert.Matches("^CPU: .+; RAM/uptime: .+; disk: .+; services: .+$", r.Error);

            // Creating this key in the 64-bit HKLM view should turn pending_reboot into warn. The
            // finally deletes the subtree so that later runs start without it.
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // CreateSubKey returns an open key. Only the key's existence matters, so it is
                // disposed at once.
                hklm.CreateSubKey(key).Dispose();
                try { r = await SystemCheck.Run(def); }
                finally { hklm.DeleteSubKeyTree(key); }
            }
            Assert.Equal("warn", r.Items.Single(i => i.Id == "pending_reboot").Status);
        }
    }
}
