/*
 * Runs the agent's main loop. Every five seconds a tick rereads the local config, refreshes the
 * check list from the server when due, starts each check whose interval has elapsed, pushes queued
 * results in batches and writes a status snapshot. Checks run as unawaited tasks, at most 16 at
 * once, and share _running, _lastRun, _queue and _states with the tick, all guarded by _lock.
 * Results waiting for the server are held only in memory and capped at 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyriRo
{
    /// <summary>اجرا: هر ۵ ثانیه، هر چک با فاصله‌ی intervalMinutes خودش. نتیجه‌ها به
    /// صف می‌ریزند و در هر دور، اگر صف خالی نباشد، به سرور فرستاده می‌شوند.</summary>
    internal sealed class Engine
    {
        private const int TickMs = 5000;
        /// <summary>
        /// When the cap is exceeded the oldest results are dropped first; for example, 505 queued
        /// leaves the newest 500.
        /// </summary>
        private const int MaxQueue = 500;          // از رشد بی‌پایان در قطعی طولانی
        private const int PushBatch = 50;
        private readonly SemaphoreSlim _parallel = new SemaphoreSlim(16);
        /// <summary>
        /// Stamped when a check starts, not when it finishes, so the interval is measured from
        /// start to start.
        /// </summary>
        private readonly Dictionary<int, DateTime> _lastRun = new Dictionary<int, DateTime>();
        /// <summary>
        /// Ids of checks still in flight; a check is never started twice at once, even on run-now.
        /// </summary>
        private readonly HashSet<int> _running = new HashSet<int>();
        private readonly List<CheckResult> _queue = new List<CheckResult>();
        private readonly Dictionary<int, CheckState> _states = new Dictionary<int, CheckState>();
        private readonly object _lock = new object();
        private List<CheckDef> _checks = new List<CheckDef>();
        /// <summary>
        /// MinValue means the server config is fetched on the next tick.
        /// </summary>
        private DateTime _nextConfig = DateTime.MinValue;
        private int _pollSeconds = 300;
        private ProbeConfig _cfg = new ProbeConfig();
        /// <summary>
        /// MinValue forces a config read on the first tick.
        /// </summary>
        private DateTime _cfgLoadedAt = DateTime.MinValue;
        private readonly ProbeState _state = new ProbeState { Version = ProbeApi.Version };

        public async Task RunAsync(CancellationToken ct)
        {
            Log.Write("service start v" + ProbeApi.Version);
            // Starts from the last saved check list so checks can run before the server answers.
            _checks = Store.Read<List<CheckDef>>(Store.ChecksPath);
            while (!ct.IsCancellationRequested)
            {
                // Any failure other than cancellation is recorded as the last error and the loop
                // goes on; cancellation during the tick or the delay ends it.
                try { await TickAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e) { SetError("tick: " + e.Message); }
                try { await Task.Delay(TickMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            Log.Write("service stop");
        }

        private async Task TickAsync(CancellationToken ct)
        {
            // config هر نیم‌دقیقه دوباره خوانده می‌شود تا enroll تازه، حتی وقتی سرور جواب نمی‌دهد، سمت فعال را بفهمیم
            if ((DateTime.Now - _cfgLoadedAt).TotalSeconds > 30)
            {
                var fresh = Store.Read<ProbeConfig>(Store.ConfigPath);
                // A changed protected token means a new enrollment, so the server config is
                // fetched at once instead of waiting out the poll interval.
                if (fresh.TokenProtected != _cfg.TokenProtected) _nextConfig = DateTime.MinValue;
                _cfg = fresh;
                _cfgLoadedAt = DateTime.Now;
            }
            // Until enrolled, only the status snapshot is written; no checks run and nothing is
            // pushed.
            if (!_cfg.Enrolled) { WriteState(); return; }

            bool runNow = false;
            // The file's presence is the signal. It is deleted first so the request is consumed
            // once. It forces a config reload and makes every check that is not already running
            // start regardless of its interval.
            if (System.IO.File.Exists(Store.RunNowPath))
            {
                try { System.IO.File.Delete(Store.RunNowPath); } catch { }
                runNow = true;
                _nextConfig = DateTime.MinValue;
                _cfg = Store.Read<ProbeConfig>(Store.ConfigPath);
                Log.Write("run-now requested");
            }

            var api = new ProbeApi(_cfg.Server, _cfg.Token);
            if (DateTime.Now >= _nextConfig)
            {
                try
                {
                    var c = await api.ConfigAsync(ct).ConfigureAwait(false);
                    ProbeUpdates.Record(c.Update);
                    _checks = c.Checks;
                    // The server's interval has a floor of 60 seconds; for example, 30 becomes 60.
                    _pollSeconds = Math.Max(60, c.PollSeconds);
                    _nextConfig = DateTime.Now.AddSeconds(_pollSeconds);
                    _state.LastConfig = DateTime.Now;
                    Store.Write(Store.ChecksPath, _checks);
                    lock (_lock)
                    {
                        // حذف چک‌هایی که دیگر نیستند
                        var ids = new HashSet<int>(_checks.Select(c2 => c2.Id));
                        // Drops the state of checks the server no longer lists. ToList copies the
                        // keys, because removing from the dictionary while enumerating it would
                        // throw.
                        foreach (var k in _states.Keys.Where(k => !ids.Contains(k)).ToList()) _states.Remove(k);
                    }
                    ClearError();
                }
                catch (ApiException e) when (e.Code == 401)
                {
                    SetError("ITM این پروب را نمی‌شناسد (توکن نامعتبر یا پروب غیرفعال) — با کد تازه دوباره ثبت کنید");
                    // An unknown probe retries after 5 minutes and other failures after 60
                    // seconds; in both cases checks keep running from the previous list.
                    _nextConfig = DateTime.Now.AddMinutes(5);
                }
                catch (Exception e)
                {
                    SetError("دریافت تنظیمات: " + Describe(e));
                    _nextConfig = DateTime.Now.AddSeconds(60);
                }
            }

            var secrets = Store.Read<ProbeSecrets>(Store.SecretsPath);
            foreach (var c in _checks)
            {
                lock (_lock)
                {
                    if (_running.Contains(c.Id)) continue;
                    // The interval has a floor of 1 minute. Example: last run 3 minutes ago runs
                    // when IntervalMinutes is 0 or 2, but is skipped when it is 5.
                    if (!runNow && _lastRun.TryGetValue(c.Id, out var last)
                        && (DateTime.Now - last).TotalMinutes < Math.Max(1, c.IntervalMinutes)) continue;
                    _running.Add(c.Id);
                    _lastRun[c.Id] = DateTime.Now;
                }
                // Not awaited; concurrency is bounded inside RunCheckAsync. A result that is not
                // ready by the flush below is pushed on a later tick.
                var _ = RunCheckAsync(c, secrets);     // fire & forget، محدود با semaphore
            }
            await FlushAsync(api, ct).ConfigureAwait(false);
            WriteState();
        }

        private async Task RunCheckAsync(CheckDef c, ProbeSecrets secrets)
        {
            // Waits for one of 16 slots; the finally block releases it even when a check throws.
            await _parallel.WaitAsync().ConfigureAwait(false);
            CheckResult r;
            try
            {
                switch (c.Type)
                {
                    case "ping":  r = await Checks.NetChecks.Ping(c).ConfigureAwait(false); break;
                    case "tcp":   r = await Checks.NetChecks.Tcp(c).ConfigureAwait(false); break;
                    case "http":  r = await Checks.NetChecks.Http(c).ConfigureAwait(false); break;
                    case "internet": r = await Checks.NetChecks.Internet(c, _cfg.Server).ConfigureAwait(false); break;
                    case "system": r = await Checks.SystemCheck.Run(c).ConfigureAwait(false); break;
                    case "veeam":  r = await Checks.VeeamCheck.Run(c, secrets).ConfigureAwait(false); break;
                    // An unknown type yields an error result instead of throwing, so it is still
                    // queued and shown in the state.
                    default:      r = new CheckResult { CheckId = c.Id, Error = "این نسخه‌ی پروب نوع «" + c.Type + "» را نمی‌شناسد — پروب را به‌روز کنید" }; break;
                }
            }
            catch (Exception e) { r = new CheckResult { CheckId = c.Id, Error = e.Message }; }
            finally { _parallel.Release(); }

            lock (_lock)
            {
                // Clearing the in-flight flag lets a later tick schedule this check again.
                _running.Remove(c.Id);
                _queue.Add(r);
                if (_queue.Count > MaxQueue) _queue.RemoveRange(0, _queue.Count - MaxQueue);
                // Replaces the check's state wholesale with its latest result and worst status.
                _states[c.Id] = new CheckState
                {
                    Id = c.Id, Type = c.Type, Label = c.TypeLabel, Device = c.DeviceName,
                    Status = r.Worst, LastRun = r.At,
                    Summary = Summary(r),
                };
            }
            if (r.Error != null) Log.Write($"check {c.Id} {c.Type} {c.DeviceName}: {r.Error}");
        }

        /// <summary>
        /// Example: a first status item "ok", three items in all and error "timeout" give "ok (+2)
        /// · timeout". A double value gets its unit appended, so 12.5 with unit ms becomes "12.5
        /// ms". The text is cut to 160 characters.
        /// </summary>
        private static string Summary(CheckResult r)
        {
            // خلاصه‌ی قابل خواندن: اولین سنسور وضعیت، یا اولین سنسور
            var it = r.Items.FirstOrDefault(i => i.ValueType == "status") ?? r.Items.FirstOrDefault();
            string s = it == null ? "" : it.Value is double d ? $"{d} {it.Unit}" : it.Value?.ToString() ?? "";
            if (r.Items.Count > 1) s += $" (+{r.Items.Count - 1})";
            if (r.Error != null) s = (s == "" ? "" : s + " · ") + r.Error;
            return s.Length > 160 ? s.Substring(0, 160) : s;
        }

        /// <summary>
        /// Sends the oldest results in batches of up to 50 and removes a batch only after it is
        /// accepted. It loops until the queue is empty or a push fails; for example, 120 queued go
        /// out as 50, 50 and 20.
        /// </summary>
        private async Task FlushAsync(ProbeApi api, CancellationToken ct)
        {
            while (true)
            {
                List<CheckResult> batch;
                lock (_lock)
                {
                    if (_queue.Count == 0) return;
                    batch = _queue.Take(PushBatch).ToList();
                }
                try
                {
                    await api.PushAsync(batch, ct).ConfigureAwait(false);
                    // Removes the sent results themselves: while the push waited, the cap may have
                    // dropped some of them and newer results moved up to the front.
                    lock (_lock) _queue.RemoveAll(batch.Contains);
                    _state.LastPush = DateTime.Now;
                }
                catch (ApiException e) when (e.Code == 400)
                {
                    // داده نامعتبر: از صف بردار وگرنه تا ورود دستی گیر می‌کند
                    SetError("ارسال رد شد: " + e.Message);
                    // A rejected batch is discarded and flushing stops for this tick.
                    lock (_lock) _queue.RemoveAll(batch.Contains);
                    return;
                }
                catch (Exception e)
                {
                    SetError("ارسال نتیجه‌ها: " + Describe(e));
                    // The batch is kept and retried on the next tick.
                    return; // در صف می‌ماند تا بعد
                }
            }
        }

        private static string Describe(Exception ex)
        {
            // A timeout gets a fixed message. Otherwise the innermost exception is checked, since
            // network and socket failures arrive wrapped in outer exceptions; anything else
            // reports the outer message.
            if (ex is TaskCanceledException) return "سرور در زمان مقرر جواب نداد";
            var e = ex;
            while (e.InnerException != null) e = e.InnerException;
            if (e is System.Net.WebException || e is System.Net.Sockets.SocketException)
                return "به اینترنت یا sensor.example وصل نیست (" + e.Message + ")";
            return ex.Message;
        }

        private void SetError(string msg)
        {
            // Logs only when the message changes, so a failure repeated every tick does not flood
            // the log; the time is updated every call.
            if (_state.LastError != msg) Log.Write("ERROR " + msg);
            _state.LastError = msg; _state.LastErrorAt = DateTime.Now;
        }
        private void ClearError() { _state.LastError = null; _state.LastErrorAt = null; }

        /// <summary>
        /// Lists every current check, using a placeholder with an empty status for checks without a
        /// result yet. The file is written outside the lock, and failures are only logged.
        /// </summary>
        private void WriteState()
        {
            try
            {
                lock (_lock)
                {
                    _state.Updated = DateTime.Now;
                    _state.Pending = _queue.Count;
                    _state.Checks = _checks.Select(c => _states.TryGetValue(c.Id, out var s) ? s
                        : new CheckState { Id = c.Id, Type = c.Type, Label = c.TypeLabel, Device = c.DeviceName, Status = "" }).ToList();
                }
                Store.Write(Store.StatePath, _state);
            }
            catch (Exception e) { Log.Write("state: " + e.Message); }
        }
    }
}
