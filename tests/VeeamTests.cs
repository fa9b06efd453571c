/*
 * The Veeam job against the Veeam REST stand-in: VeeamCheck.Run through VeeamClient with version
 * negotiation and paging, certificate pinning in the client's own order, and login failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyriRo.Checks;
using Xunit;

namespace CyriRo.Tests
{
    public class VeeamTests : IDisposable
    {
        private readonly TempData _data = new TempData();
        private readonly StandIn _veeam;
        private readonly string _cert;

        public VeeamTests()
        {
            // Job i gets results[i % 4]: job 1 is Warning, job 2 Failed, job 3 None and job 4
            // Success. For job 130, 130 % 4 = 2, so it is Failed.
            string[] results = { "Success", "Warning", "Failed", "None" };
            var jobs = Enumerable.Range(1, 130).Select(i =>
                "{\"name\": \"Job " + i + "\", \"lastResult\": \"" + results[i % 4] + "\", \"lastRun\": \"2026-12-15T22:00:00+00:00\"}");
            // Main Repo has 50 GB free of 1000. Offline has zero capacity.
            string file = _data.File("veeam.json", "{\"jobs\": [" + string.Join(",", jobs) + "], \"repositories\": [" +
                "{\"name\": \"Main Repo\", \"capacityGB\": 1000, \"freeGB\": 50}," +
                "{\"name\": \"Offline\", \"capacityGB\": 0, \"freeGB\": 0}]}");
            // The pinning test reads the certificate from this path to compute the expected
            // thumbprint.
            _cert = Path.Combine(_data.Dir, "cert.pem");
            _veeam = new StandIn("veeam_server.py", "--data " + file + " --user backup --password s3cret --versions 1.2-rev0 --cert " +
                _cert + " --key " + Path.Combine(_data.Dir, "key.pem"));
        }

        public void Dispose() { _veeam.Dispose(); _data.Dispose(); }

        private ProbeSecrets Secrets(string host = "127.0.0.1") =>
            new ProbeSecrets { VeeamHost = host, VeeamPort = _veeam.Port, VeeamUser = "backup", VeeamPass = "s3cret" };

        [Fact]
        public async Task Check_reads_all_jobs_and_repositories()
        {
            // 131 items means one item for each of the 130 jobs plus one for Main Repo; Offline
            // adds none. Job names become lower-case ids, so "Job 4" becomes veeam_job_job_4.
            // Success and None map to ok, Warning to warn and Failed to crit. The repo value is 50
            // / 1000 × 100 = 5.0 percent free, which is crit.
            var r = await VeeamCheck.Run(new CheckDef { Id = 9, Type = "veeam" }, Secrets());
            Assert.Null(r.Error);
            Assert.Equal(131, r.Items.Count);
            Assert.Equal("ok", r.Items.Single(i => i.Id == "veeam_job_job_4").Status);
            Assert.Equal("ok", r.Items.Single(i => i.Id == "veeam_job_job_3").Status);
            Assert.Equal("warn", r.Items.Single(i => i.Id == "veeam_job_job_1").Status);
            Assert.Equal("crit", r.Items.Single(i => i.Id == "veeam_job_job_130").Status);
            var repo = r.Items.Single(i => i.Id == "veeam_repo_main_repo");
            Assert.Equal(5.0, (double)repo.Value);
            Assert.Equal("crit", repo.Status);
            using (var client = new VeeamClient(Secrets()))
            {
                await client.LoginAsync();
                Assert.Equal("1.2-rev0", client.ApiVersion);
            }
        }

        [Fact]
        public async Task Job_list_past_the_cap_is_incomplete()
        {
            // Replaces the data with 600 jobs. The check must stop at 500 items and set the
            // incomplete error.
            var jobs = Enumerable.Range(1, 600).Select(i => "{\"name\": \"J" + i + "\", \"lastResult\": \"Success\"}");
            _data.File("veeam.json", "{\"jobs\": [" + string.Join(",", jobs) + "]}");
            var r = await VeeamCheck.Run(new CheckDef { Id = 9 }, Secrets());
            Assert.Equal("فهرست کارهای Veeam کامل خوانده نشد", r.Error);
            Assert.Equal(500, r.Items.Count);
        }

        [Fact]
        public async Task Refused_certificate_can_be_pinned()
        {
            // With host veeam.test the login fails at the certificate, and the exception carries
            // the certificate's thumbprint.
            var s = Secrets("veeam.test");
            var e = await Assert.ThrowsAsync<VeeamCertException>(() => new VeeamClient(s).LoginAsync());
            string sha;
            // The expected thumbprint is the SHA-256 of the certificate's raw DER bytes, written
            // as upper-case hex with no separators.
            using (var h = SHA256.Create())
                sha = BitConverter.ToString(h.ComputeHash(new X509Certificate2(_cert).RawData)).Replace("-", "");
            Assert.Equal(sha, e.Thumbprint);

            // Pinning the exact thumbprint lets the login through.
            s.VeeamCertPin = e.Thumbprint;
            await new VeeamClient(s).LoginAsync();
            // The same 32 bytes, written as lower-case colon-separated pairs, are accepted as
            // well, so the pin comparison ignores case and colons.
            s.VeeamCertPin = string.Join(":", Enumerable.Range(0, 32).Select(i => sha.Substring(i * 2, 2))).ToLowerInvariant();
            await new VeeamClient(s).LoginAsync();
        }

        [Fact]
        public async Task Login_failures_have_their_messages()
        {
            var s = Secrets();
            s.VeeamPass = "wrong";
            // A wrong password throws InvalidOperationException with the login-rejected message.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new VeeamClient(s).LoginAsync());
            Assert.Equal("نام کاربری یا رمز Veeam پذیرفته نشد", e.Message);
            // With an empty user name, the message refers to the Veeam user name.
            s.VeeamUser = "";
            e = await Assert.ThrowsAsync<InvalidOperationException>(() => new VeeamClient(s).LoginAsync());
            Assert.Contains("نام کاربری Veeam", e.Message);
            // With entirely empty secrets, Run does not throw. It returns an error result with no
            // items.
            var r = await VeeamCheck.Run(new CheckDef { Id = 9 }, new ProbeSecrets());
            Assert.Contains("برگه‌ی Veeam", r.Error);
            Assert.Empty(r.Items);
        }
    }
}
