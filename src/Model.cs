/*
 * The data the probe passes around: the check definitions the ITM server sends, the results and
 * sensor items the checks produce, the status snapshot written for the form, and the two local
 * settings files (server enrollment and Veeam secrets). Tokens and passwords are kept only in
 * their protected form on disk; the plain properties unprotect them on read and are not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CyriRo
{
    /// <summary>One check as the server lists it; params arrive as a JSON object of strings.</summary>
    internal sealed class CheckDef
    {
        private string _host = "";
        public int Id { get; set; }
        public string Type { get; set; } = "";
        public string TypeLabel { get; set; } = "";
        public string DeviceName { get; set; } = "";
        /// <summary>The device's IP; "" when the device has none, even if the server sends null.</summary>
        public string Host { get => _host; set => _host = value ?? ""; }
        public int IntervalMinutes { get; set; }
        public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>();

        public string Param(string name)
        {
            return Params != null && Params.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>A comma-separated param, split and trimmed; empty when absent.</summary>
        public List<string> ParamList(string name)
        {
            return (Param(name) ?? "").Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
        }
    }

    internal sealed class CheckResult
    {
        public int CheckId { get; set; }
        public DateTime At { get; set; } = DateTime.Now;
        public List<SensorItem> Items { get; } = new List<SensorItem>();
        public string Error { get; set; }

        /// <summary>crit when Error is set or an item is crit, else warn when an item is warn, else ok.</summary>
        public string Worst =>
            Error != null || Items.Any(i => i.Status == "crit") ? "crit"
            : Items.Any(i => i.Status == "warn") ? "warn" : "ok";
    }

    internal sealed class SensorItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>"status" (Value is the message) or "number" (Value is the double).</summary>
        public string ValueType { get; set; }
        public object Value { get; set; }
        public string Unit { get; set; }
        public string Status { get; set; }
        public double? Warn { get; set; }
        public double? Crit { get; set; }
        public string Direction { get; set; }
        public object Data { get; set; }

        public static SensorItem StatusOf(string id, string label, string status, string message, object data = null)
        {
            return new SensorItem { Id = id, Label = label, ValueType = "status", Value = message, Status = status, Data = data };
        }

        /// <summary>
        /// "above" is warn at value >= warn and crit at value >= crit; "below" mirrors it. Without
        /// thresholds or direction the item is ok.
        /// </summary>
        public static SensorItem Number(string id, string label, double value, string unit,
            double? warn = null, double? crit = null, string direction = null, object data = null)
        {
            Func<double?, bool> past = t => t.HasValue &&
                (direction == "above" ? value >= t.Value : direction == "below" && value <= t.Value);
            return new SensorItem
            {
                Id = id, Label = label, ValueType = "number", Value = value, Unit = unit,
                Warn = warn, Crit = crit, Direction = direction, Data = data,
                Status = past(crit) ? "crit" : past(warn) ? "warn" : "ok",
            };
        }
    }

    /// <summary>The latest outcome of one check, as the status view shows it.</summary>
    internal sealed class CheckState
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Label { get; set; }
        public string Device { get; set; }
        public string Status { get; set; }
        public DateTime? LastRun { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>The service's status snapshot, written to state.json and read by the form.</summary>
    internal sealed class ProbeState
    {
        public string Version { get; set; }
        public DateTime Updated { get; set; }
        public DateTime? LastConfig { get; set; }
        public DateTime? LastPush { get; set; }
        public string LastError { get; set; }
        public DateTime? LastErrorAt { get; set; }
        public int Pending { get; set; }
        public List<CheckState> Checks { get; set; } = new List<CheckState>();
    }

    /// <summary>The enrollment: ITM server URL and the token kept protected.</summary>
    internal sealed class ProbeConfig
    {
        public string Server { get; set; } = "";
        public string TokenProtected { get; set; } = "";
        [JsonIgnore] public string Token { get => Store.Unprotect(TokenProtected); set => TokenProtected = Store.Protect(value); }
        [JsonIgnore] public bool Enrolled => !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Token);
    }

    /// <summary>The Veeam settings of the form's Veeam tab; the password is kept protected.</summary>
    internal sealed class ProbeSecrets
    {
        public string VeeamHost { get; set; } = "";
        public int VeeamPort { get; set; } = 9419;
        public string VeeamUser { get; set; } = "";
        public string VeeamPassProtected { get; set; } = "";
        [JsonIgnore] public string VeeamPass { get => Store.Unprotect(VeeamPassProtected); set => VeeamPassProtected = Store.Protect(value); }
        public string VeeamCertPin { get; set; } = "";
        public string VeeamApiVersion { get; set; } = "";
    }

    internal static class Keys
    {
        /// <summary>
        /// prefix + the name in lower case with each run of characters other than letters and
        /// digits turned into "_", cut to max characters in all: ("svc_", "Print Spooler", 64)
        /// gives "svc_print_spooler".
        /// </summary>
        public static string Slug(string prefix, string name, int max)
        {
            string s = prefix + Regex.Replace((name ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", "_");
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}
