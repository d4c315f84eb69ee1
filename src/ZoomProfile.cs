/*
 * Prepares a separate Edge user data directory under the local application data folder. It seeds
 * that directory's Default/Preferences file so that a fixed set of hosts, plus the host of the URL
 * being opened, display at a reduced zoom level. Prepare creates the directory and calls
 * WriteZoomPreferences; it reports failures through its out error but still returns the directory
 * path. KillEdgeUsingProfile runs a hidden PowerShell command that finds msedge.exe processes
 * whose command line contains that directory and force-stops them, ignoring every failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SmartFactoryLauncher
{
    internal static class ZoomProfile
    {
        // Chromium 缩放级别：1.2^x，x=-0.5778829311823857 ≈ 0.9
        public const double ZoomLevel90 = -0.5778829311823857;

        /// <summary>
        /// These hosts always receive the zoom entry; WriteZoomPreferences appends the current
        /// URL's host when it is not already listed.
        /// </summary>
        public static readonly string[] TargetHosts = new[]
        {
            "203.0.113.5",
            "100.116.57.57",
            "203.0.113.178",
            "workstation.tailnet.example",
            "localhost",
            "127.0.0.1"
        };

        public static string GetAppProfileDir()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A fixed per-user path, so every call returns the same directory and Prepare and
            // KillEdgeUsingProfile agree on it.
            return Path.Combine(local, "SmartFactory", "EdgeProfile");
        }

        /// <summary>
        /// 预创建 app-only UserDataDir + 在 Preferences 中按主机写入 90% 缩放级别。
        /// 不覆盖用户 Edge Default profile。
        /// </summary>
        public static string Prepare(string url, out string error)
        {
            error = null;
            string dir = GetAppProfileDir();
            try
            {
                // Creating Default also creates the profile directory above it, so the directory
                // exists even if writing the preferences then fails.
                Directory.CreateDirectory(Path.Combine(dir, "Default"));
                WriteZoomPreferences(dir, url);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // Returned even when error is set, so callers must check error to know whether the
            // zoom settings were written.
            return dir;
        }

        /// <summary>
        /// 用 CIM 按 CommandLine 反查 msedge.exe 进程（占用该 app-only profile 的），强杀。
        /// 不使用 MainWindowTitle，不影响用户自己的 Edge 普通窗口。
        /// 路径通过环境变量 SF_PROFILE_DIR 传给子进程，避免 CommandLine 经 cmd 二次解析引号。
        /// </summary>
        public static void KillEdgeUsingProfile(string profileDir)
        {
            try
            {
                const string psCmd = "$ErrorActionPreference='SilentlyContinue'; " +
                    "$pat='*'+$env:SF_PROFILE_DIR+'*'; " +
                    "Get-CimInstance Win32_Process -Filter \\\"Name='msedge.exe'\\\" | " +
                    "Where-Object { $_.CommandLine -like $pat } | " +
                    "ForEach-Object { Stop-Process -Id $_.ProcessId -Force }";
                var psi = new ProcessStartInfo
                {
                    FileName               = "powershell.exe",
                    Arguments              = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + psCmd + "\"",
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true
                };
                // Passing the path through the environment keeps any quotes or spaces in it out of
                // the command text; the script builds a -like pattern of the form '*dir*' from it.
                psi.EnvironmentVariables["SF_PROFILE_DIR"] = profileDir;
                using (var p = Process.Start(psi))
                {
                    // Waits at most 5 seconds and does not check whether PowerShell finished; the
                    // handle is released either way.
                    p?.WaitForExit(5000);
                }
            }
            catch
            {
                // 忽略
            }
        }

        public static void WriteZoomPreferences(string profileDir, string currentUrl)
        {
            string prefPath = Path.Combine(profileDir, "Default", "Preferences");
            Directory.CreateDirectory(Path.GetDirectoryName(prefPath));

            JsonObject root;
            if (File.Exists(prefPath))
            {
                try
                {
                    // An unreadable file, or one whose root is not a JSON object, is replaced by
                    // an empty object, so any other settings it held are dropped when the file is
                    // written back.
                    root = JsonNode.Parse(File.ReadAllText(prefPath)) as JsonObject ?? new JsonObject();
                }
                catch
                {
                    root = new JsonObject();
                }
            }
            else
            {
                root = new JsonObject();
            }

            var partition = root["partition"] as JsonObject;
            if (partition == null)
            {
                partition = new JsonObject();
                root["partition"] = partition;
            }

            var hostLevels = partition["per_host_zoom_levels"] as JsonObject;
            if (hostLevels == null)
            {
                hostLevels = new JsonObject();
                partition["per_host_zoom_levels"] = hostLevels;
            }

            // Each level of partition, per_host_zoom_levels and x is created only when absent, so
            // existing siblings at every level survive.
            var hostX = hostLevels["x"] as JsonObject;
            if (hostX == null)
            {
                hostX = new JsonObject();
                hostLevels["x"] = hostX;
            }

            var hostKeys = new System.Collections.Generic.List<string>(TargetHosts);
            try
            {
                if (!string.IsNullOrEmpty(currentUrl))
                {
                    // A malformed or relative URL makes the Uri constructor throw; the empty catch
                    // below then skips just the extra host and keeps the fixed list.
                    string h = new Uri(currentUrl).Host;
                    if (!string.IsNullOrEmpty(h) && !hostKeys.Contains(h))
                        hostKeys.Add(h);
                }
            }
            catch { }

            // One timestamp is shared by all entries written in this call.
            string now = GetChromiumLastModified();
            foreach (string key in hostKeys)
            {
                var entry = new JsonObject
                {
                    ["last_modified"] = now,
                    ["zoom_level"] = ZoomLevel90
                };
                // Replaces the whole entry for each host, overwriting any zoom level the user had
                // set for it.
                hostX[key] = entry;
            }

            // Writes compact JSON over the whole file.
            File.WriteAllText(prefPath, root.ToJsonString());
        }

        /// <summary>
        /// Returns microseconds since the epoch on the next line, as a decimal string. Example:
        /// exactly one day after that epoch gives 86,400,000 ms × 1000 = 86400000000.
        /// </summary>
        public static string GetChromiumLastModified()
        {
            DateTime epoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // TotalMilliseconds is a double, so multiplying by 1000 and casting to long truncates
            // any fraction of a microsecond.
            long micros = (long)((DateTime.UtcNow - epoch).TotalMilliseconds * 1000);
            return micros.ToString();
        }
    }
}
