using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace SmartFactoryLauncher
{
    /// <summary>
    /// Entry point. Holds the process's config, the admin grant, the channel checks and the launch.
    /// </summary>
    public static class Program
    {
        /// <summary>The config the process works with. SettingsForm's result replaces it.</summary>
        public static AppConfig Config = new AppConfig();

        private static string adminToken;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true
        };

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Config = LoadConfig();
            Application.Run(new MainForm());
        }

        /// <summary>Beside ZoomProfile's EdgeProfile folder.</summary>
        public static string GetConfigPath()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "SmartFactory", "config.json");
        }

        /// <summary>No file, or one that cannot be read, gives the defaults.</summary>
        public static AppConfig LoadConfig()
        {
            try
            {
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(GetConfigPath()), JsonOptions)
                    ?? new AppConfig();
            }
            catch
            {
                return new AppConfig();
            }
        }

        public static void SaveConfig(AppConfig cfg)
        {
            string path = GetConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(cfg, JsonOptions));
        }

        /// <summary>Tailscale and Funnel are test channels; only an admin may make them the default.</summary>
        public static bool IsDevMode(string mode)
        {
            return mode == "tailscale" || mode == "funnel";
        }

        public static void GrantAdmin(string token)
        {
            adminToken = token;
        }

        public static bool HasAdminGrant()
        {
            return !string.IsNullOrEmpty(adminToken);
        }

        public static string ChannelName(string mode)
        {
            switch (mode)
            {
                case "lan": return "内网 (LAN)";
                case "wan2": return "外网2 (WAN2)";
                case "tailscale": return "Tailscale";
                case "funnel": return "外网 (Funnel)";
                default: return "自动检测";
            }
        }

        private static string AdminUrl(string mode)
        {
            switch (mode)
            {
                case "lan": return Config.LanUrl;
                case "wan2": return Config.Wan2Url;
                case "tailscale": return Config.TailscaleUrl;
                default: return Config.FunnelUrl;
            }
        }

        private static string HealthUrl(string mode)
        {
            switch (mode)
            {
                case "lan": return Config.LanHealth;
                case "wan2": return Config.Wan2Health;
                case "tailscale": return Config.TailscaleHealth;
                default: return Config.FunnelHealth;
            }
        }

        /// <summary>Only status 200 within the timeout passes.</summary>
        private static bool CheckHealth(string url)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 3000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first channel of the mode whose health check passes, or null. Auto, and
        /// any unknown mode, tries the production channels LAN then WAN2.
        /// </summary>
        private static string PickChannel(string mode, out string tried)
        {
            string[] channels = mode == "lan" || mode == "wan2" || IsDevMode(mode)
                ? new[] { mode }
                : new[] { "lan", "wan2" };
            tried = string.Join("、", Array.ConvertAll(channels, ChannelName));
            foreach (string channel in channels)
            {
                if (CheckHealth(HealthUrl(channel)))
                    return channel;
            }
            return null;
        }

        /// <summary>
        /// Asks the factory server, found as auto does. Returns null on success with the token
        /// set, else the message to show.
        /// </summary>
        public static string VerifyAdminLogin(string user, string password, out string token)
        {
            token = null;
            string channel = PickChannel("auto", out string tried);
            if (channel == null)
                return "无法连接服务器：" + tried + " 无响应。";
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(AdminUrl(channel) + "login");
                req.Method = "POST";
                req.Timeout = 5000;
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("user=" + Uri.EscapeDataString(user) +
                    "&password=" + Uri.EscapeDataString(password));
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                        return "验证失败：服务器返回 " + (int)resp.StatusCode + "。";
                    token = reader.ReadToEnd();
                    return null;
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                return "管理员ID或密码错误。";
            }
            catch (Exception ex)
            {
                return "验证失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Opens the admin page of the default channel in the app-only Edge profile at 90% zoom.
        /// Returns null on success, else the message to show; a failed check starts nothing.
        /// </summary>
        public static string Launch()
        {
            string channel = PickChannel(Config.DefaultMode, out string tried);
            if (channel == null)
                return "无法连接：" + tried + " 无响应。";

            string url = AdminUrl(channel);
            string dir = ZoomProfile.GetAppProfileDir();
            // A running Edge on this profile would overwrite the Preferences written next.
            ZoomProfile.KillEdgeUsingProfile(dir);
            // A Preferences error only loses the zoom; Edge opens anyway.
            ZoomProfile.Prepare(url, out _);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName        = "msedge.exe",
                    Arguments       = "--user-data-dir=\"" + dir + "\" " + url,
                    UseShellExecute = true
                });
            }
            catch (Win32Exception ex)
            {
                return "无法启动 Edge：" + ex.Message;
            }

            Config.LastMode = channel;
            SaveConfig(Config);
            return null;
        }
    }
}
