/*
 * Test plumbing: runs a Python stand-in from stubs/ on a free loopback port and collects what it
 * prints, and points the probe's data folder at a fresh temporary one. Tests run one at a time,
 * since the data folder is process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriRo.Tests
{
    /// <summary>
    /// Starts a stub script with python3, passing a free loopback port, and collects its stdout and
    /// stderr line by line. The constructor blocks until the first stdout line appears, and Dispose
    /// kills the process.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _out = new List<string>();
        private readonly List<string> _err = new List<string>();
        /// <summary>
        /// The port is chosen by the field initializer, before the constructor body runs, and is
        /// passed as the script's first argument.
        /// </summary>
        public int Port { get; } = FreePort();
        public string Url => "http://127.0.0.1:" + Port;

        public StandIn(string script, string arguments)
        {
            // The -u flag turns off Python's output buffering so the first line arrives promptly.
            // The script path is resolved under stubs in the test output folder, and the extra
            // arguments follow the port.
            var psi = new ProcessStartInfo("python3", "-u " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", script) + " " + Port + " " + arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _process = Process.Start(psi);
            // These handlers run on pool threads, so each list is locked. A null Data marks the
            // end of the stream and is skipped.
            _process.OutputDataReceived += (o, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
            _process.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (_err) _err.Add(e.Data); };
            // Asynchronous reading starts only after both handlers are attached.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Until(() => Output.Count > 0, "the stand-in did not start: " + string.Join("\n", Errors));
        }

        /// <summary>
        /// Each getter returns a copy taken under the lock, so callers can enumerate it while the
        /// process keeps writing.
        /// </summary>
        public List<string> Output { get { lock (_out) return _out.ToList(); } }
        public List<string> Errors { get { lock (_err) return _err.ToList(); } }

        /// <summary>Signals the stand-in: STOP holds its answers, CONT lets them go.</summary>
        public void Signal(string name) => Process.Start("kill", "-" + name + " " + _process.Id).WaitForExit();

        /// <summary>
        /// Binds port 0 to get a port from the OS, then releases it so the caller can bind it.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// If done is true on the first call, this returns at once. Otherwise it polls every 100 ms
        /// and throws TimeoutException with the given text once the deadline passes (20 s by
        /// default).
        /// </summary>
        public static void Until(Func<bool> done, string what, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException(what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited. The
            // exception is swallowed so the handle is still disposed.
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    /// <summary>
    /// Creates a uniquely named folder under the temp directory and points the process-wide
    /// Store.Dir at it. Dispose deletes the folder but leaves Store.Dir unchanged.
    /// </summary>
    internal sealed class TempData : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "cyriro-test-" + Guid.NewGuid().ToString("N"));
        public TempData() { Directory.CreateDirectory(Dir); Store.Dir = Dir; }
        public string File(string name, string text) { string p = Path.Combine(Dir, name); System.IO.File.WriteAllText(p, text); return p; }
        /// <summary>
        /// An IOException during the delete is ignored, for example when a file is still held open.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
