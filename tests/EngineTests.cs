/*
 * The service job: Engine.RunAsync against the ITM stand-in, and the rules its loop rests on:
 * an unknown token, a rejected batch, the queue's cap during a push, run-now and the enrollment
 * call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyriRo.Tests
{
    /// <summary>
    /// Each test runs Engine against the itm_server.py StandIn and watches it only through Store's
    /// files and the lines in itm.Output. Every assertion's first Output line is skipped or
    /// counted, so it isn't a pushed result.
    /// </summary>
    public class EngineTests
    {
        private const string Unknown = "{\"id\": 2, \"type\": \"nosuch\", \"type_label\": \"?\", \"device_name\": \"dev\", \"interval_minutes\": 60}";

        /// <summary>
        /// The port is sent as a JSON string because CheckDef.Params maps strings to strings.
        /// </summary>
        private static string Tcp(int id, int port) =>
            "{\"id\": " + id + ", \"type\": \"tcp\", \"type_label\": \"TCP\", \"device_name\": \"local\", \"host\": \"127.0.0.1\", \"interval_minutes\": 60, \"params\": {\"port\": \"" + port + "\"}}";

        /// <summary>Enrolls with the stand-in the way the form does and saves the config.</summary>
        private static void Enroll(StandIn itm, string code)
        {
            // This is the form's sequence with a null token. The Token setter protects the result
            // before the write, and .Result blocks because the helper is synchronous.
            string token = new ProbeApi(itm.Url, null).EnrollAsync(code, CancellationToken.None).Result;
            Store.Write(Store.ConfigPath, new ProbeConfig { Server = itm.Url, Token = token });
        }

        private static ProbeState State() => File.Exists(Store.StatePath) ? Store.Read<ProbeState>(Store.StatePath) : new ProbeState();

        /// <summary>
        /// The finally cancels and waits up to 10 s even when an Until throws, so one failing test
        /// doesn't leave a loop writing into the next test's files.
        /// </summary>
        private static void RunEngine(Action during)
        {
            using (var cts = new CancellationTokenSource())
            {
                var loop = new Engine().RunAsync(cts.Token);
                try { during(); }
                finally { cts.Cancel(); loop.Wait(10000); }
            }
        }

        [Fact]
        public void Service_pushes_results_and_writes_state()
        {
            // Port 0 takes a free port. The OS completes connections into the listen backlog
            // without AcceptTcpClient, so the tcp check finds the port open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var data = new TempData())
            using (var itm = new StandIn("itm_server.py", "--code C1 --checks " + data.File("list.json", "[" + Tcp(1, port) + "," + Unknown + "]")))
            {
                Enroll(itm, "C1");
                RunEngine(() =>
                {
                    StandIn.Until(() => itm.Output.Count >= 2, "both results pushed");
                    // The wait is for a non-empty status on both checks in state.json, not just
                    // for two rows.
                    StandIn.Until(() => State().Checks.Count(c => c.Status != "") == 2, "state.json written");
                });
                Assert.Contains(itm.Output, l => l.Contains("\"check_id\": 1") && l.Contains("باز"));
                Assert.Contains(itm.Output, l => l.Contains("\"check_id\": 2") && l.Contains("nosuch"));
                var st = State();
                Assert.Equal("ok", st.Checks.Single(c => c.Id == 1).Status);
                Assert.Equal("crit", st.Checks.Single(c => c.Id == 2).Status);
                Assert.Equal(0, st.Pending);
                Assert.NotNull(st.LastPush);
            }
            listener.Stop();
        }

        [Fact]
        public void Unknown_token_is_reported_and_saved_checks_still_run()
        {
            using (var data = new TempData())
            using (var itm = new StandIn("itm_server.py", "--checks " + data.File("list.json", "[" + Unknown + "]")))
            {
                // "not-issued" is a token the server never gave out. checks.json is written
                // directly so the engine has a saved list to run when the config fetch fails.
                Store.Write(Store.ConfigPath, new ProbeConfig { Server = itm.Url, Token = "not-issued" });
                File.WriteAllText(Store.ChecksPath, "[" + Unknown + "]");
                RunEngine(() => StandIn.Until(() => State().Checks.Any(c => c.Id == 2 && c.Status == "crit"), "saved check ran"));
                Assert.Contains("ITM این پروب را نمی‌شناسد", File.ReadAllText(Store.LogPath));
                // Besides the first line, nothing reached the server, so no result was pushed with
                // the refused token.
                Assert.Empty(itm.Output.Skip(1));
            }
        }

        [Fact]
        public void Rejected_batch_is_dropped()
        {
            // An HTTP check that waits on this listener finishes only after the server stopped
            // listing it, so its result is refused with 400.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var data = new TempData())
            {
                string list = data.File("list.json", "[{\"id\": 5, \"type\": \"http\", \"params\": {\"url\": \"http://127.0.0.1:" + port + "/\"}}]");
                using (var itm = new StandIn("itm_server.py", "--code C1 --checks " + list))
                {
                    Enroll(itm, "C1");
                    RunEngine(() =>
                    {
                        // AcceptTcpClient blocks until the http check connects. The list is
                        // emptied before the reply, so id 5 is no longer listed when its result
                        // arrives.
                        using (var client = listener.AcceptTcpClient())
                        {
                            File.WriteAllText(list, "[]");
                            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            client.GetStream().Write(reply, 0, reply.Length);
                        }
                        StandIn.Until(() => (State().LastError ?? "").StartsWith("ارسال رد شد"), "400 reported");
                    });
                    // A batch refused with 400 is not requeued, so nothing is left pending.
                    Assert.Equal(0, State().Pending);
                    Assert.Empty(itm.Output.Skip(1));
                }
            }
            listener.Stop();
        }

        [Fact]
        public void Results_finishing_during_a_push_at_the_cap_are_all_sent()
        {
            // An outage (the stand-in can't read its list) fills the queue to its cap of 500; then a
            // push waits on the stopped stand-in while an HTTP check finishes and the cap trims.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // There are 501 checks: the http check 501, plus Unknown copies renumbered 1 to 500 by
            // the Replace, such as i = 7 giving "\"id\": 7,".
            string checks = "[{\"id\": 501, \"type\": \"http\", \"params\": {\"url\": \"http://127.0.0.1:" + port + "/\"}}"
                + string.Concat(Enumerable.Range(1, 500).Select(i => "," + Unknown.Replace("\"id\": 2,", "\"id\": " + i + ","))) + "]";
            using (var data = new TempData())
            {
                // "not json" makes each config fetch fail, so the engine runs the saved
                // checks.json and queues their results without pushing them.
                string list = data.File("list.json", "not json");
                using (var itm = new StandIn("itm_server.py", "--code C1 --checks " + list))
                {
                    Enroll(itm, "C1");
                    File.WriteAllText(Store.ChecksPath, checks);
                    RunEngine(() =>
                    {
                        using (var client = listener.AcceptTcpClient())
                        {
                            // The 500 Unknown results fill the queue, while check 501 still waits
                            // on the accepted socket.
                            StandIn.Until(() => State().Pending == 500, "queue filled during the outage");
                            itm.Signal("STOP");
                            // The list is restored before resuming, so the server accepts every id
                            // once it answers again.
                            File.WriteAllText(list, checks);
                            Thread.Sleep(6000);     // the next tick's push now waits on the stand-in
                            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            // Check 501 finishes now, while a push is in flight and the queue is
                            // at its cap.
                            client.GetStream().Write(reply, 0, reply.Length);
                            Thread.Sleep(1000);
                        }
                        itm.Signal("CONT");
                        StandIn.Until(() => State().Pending == 0 && State().LastPush != null, "queue flushed");
                    });
                    // Regex.Match takes the first check_id of each line. Seeing 501 distinct ids
                    // means every queued result and check 501 arrived.
                    var sent = itm.Output.Skip(1).Select(l => Regex.Match(l, "\"check_id\": (\\d+)").Groups[1].Value);
                    Assert.Equal(501, sent.Distinct().Count());
                }
            }
            listener.Stop();
        }

        [Fact]
        public void Run_now_runs_every_check_again()
        {
            using (var data = new TempData())
            using (var itm = new StandIn("itm_server.py", "--code C1 --checks " + data.File("list.json", "[" + Unknown + "]")))
            {
                Enroll(itm, "C1");
                RunEngine(() =>
                {
                    StandIn.Until(() => itm.Output.Count == 2, "first run pushed");
                    File.WriteAllText(Store.RunNowPath, "");
                    // A third line can only come from run-now, since the 60-minute interval hasn't
                    // passed.
                    StandIn.Until(() => itm.Output.Count == 3, "run-now pushed a second result");
                });
                // The engine deletes the run-now file once it takes the request.
                Assert.False(File.Exists(Store.RunNowPath));
            }
        }

        [Fact]
        public async Task Enrollment_code_works_once()
        {
            using (var data = new TempData())
            using (var itm = new StandIn("itm_server.py", "--code C1 --checks " + data.File("list.json", "[]")))
            {
                var api = new ProbeApi(itm.Url, null);
                Assert.False(string.IsNullOrEmpty(await api.EnrollAsync("C1", CancellationToken.None)));
                // The code is spent by the first call, so the same code now gets 401; the form
                // shows that as a refused code.
                var e = await Assert.ThrowsAsync<ApiException>(() => api.EnrollAsync("C1", CancellationToken.None));
                Assert.Equal(401, e.Code);
            }
        }
    }
}
