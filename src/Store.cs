/*
 * Keeps the probe's files in one data folder, CommonApplicationData\CyriRo, shared by the service
 * and the settings form: the enrollment config, the Veeam secrets, the last check list, the status
 * snapshot, the run-now signal and the log. Files are JSON with snake_case names, the same form the
 * checks' data objects use. Secrets are protected with DPAPI in LocalMachine scope, because the
 * service and the form run as different users.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyriRo
{
    internal static class Store
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
        };

        /// <summary>The data folder; tests point it elsewhere.</summary>
        public static string Dir { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyriRo");

        public static string ConfigPath => Path.Combine(Dir, "config.json");
        public static string SecretsPath => Path.Combine(Dir, "secrets.json");
        public static string ChecksPath => Path.Combine(Dir, "checks.json");
        public static string StatePath => Path.Combine(Dir, "state.json");
        public static string RunNowPath => Path.Combine(Dir, "run-now");
        public static string LogPath => Path.Combine(Dir, "probe.log");

        /// <summary>A new T when the file is missing.</summary>
        public static T Read<T>(string path) where T : new()
        {
            if (!File.Exists(path)) return new T();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new T();
        }

        public static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
        }

        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine));
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine));
        }
    }

    internal static class Log
    {
        private static readonly object _lock = new object();

        /// <summary>Appends a time-stamped line to probe.log in the data folder.</summary>
        public static void Write(string line)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Store.Dir);
                File.AppendAllText(Store.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
        }
    }
}
