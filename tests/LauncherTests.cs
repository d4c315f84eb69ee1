/*
 * Drives the launcher against a real HTTP server started from FactoryServer.Program on one free
 * loopback port. A second port, picked the same way, is never listened on, so health checks there
 * fail with a refused connection. Each test instance gets its own temporary folder, which is
 * exported as XDG_DATA_HOME and SF_STUB_LOG. The constructor also resets Program.Config to auto
 * against the live server and clears the admin grant. Because Program keeps static state and the
 * constructor rewrites process-wide environment variables, tests run one at a time. UI tests build
 * the real forms and locate controls by type and text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SmartFactoryLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartFactoryLauncher.Tests
{
    /// <summary>
    /// Every address is on 127.0.0.1: the factory stand-in on a free port, and a closed port for
    /// a channel that does not answer. Config and Edge profile live in a temporary folder, and
    /// stubs/ comes first on PATH so msedge.exe and powershell.exe only write to a log.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private static readonly int ServerPort = FreePort();
        private static readonly int ClosedPort = FreePort();
        /// <summary>
        /// Static initializers run in textual order, so ServerPort is set before this line uses it.
        /// One server serves the whole class and is never stopped.
        /// </summary>
        private static readonly HttpListener Server = FactoryServer.Program.Start(ServerPort, "admin", "secret");
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh, empty folder.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "sf-test-" + Guid.NewGuid().ToString("N"));
        private readonly string log;

        public LauncherTests()
        {
            log = Path.Combine(home, "stubs.log");
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Environment.SetEnvironmentVariable("SF_STUB_LOG", log);
            // Four levels up from the test binaries, for example tests/bin/Debug/<tfm>/, leads to
            // the repository root, where the stubs folder sits.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // The check keeps PATH from gaining one more copy of the folder with each test
            // instance.
            if (!path.StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            // Earlier tests replace Program.Config and the grant, so both are reset here.
            // GrantAdmin(null) leaves HasAdminGrant false until a login succeeds.
            Program.Config = Config("auto", ServerPort);
            Program.GrantAdmin(null);
        }

        public void Dispose()
        {
            if (Directory.Exists(home))
                Directory.Delete(home, true);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, and stopping at once frees it
        /// again. HttpListener can then take it for ServerPort, while ClosedPort stays unbound.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static AppConfig Config(string mode, int port)
        {
            string root = "http://127.0.0.1:" + port;
            return new AppConfig
            {
                DefaultMode = mode,
                LanUrl = root + "/admin/", LanHealth = root + "/health",
                Wan2Url = root + "/admin/", Wan2Health = root + "/health",
                TailscaleUrl = root + "/admin/", TailscaleHealth = root + "/health",
                FunnelUrl = root + "/admin/", FunnelHealth = root + "/health"
            };
        }

        /// <summary>
        /// Depth-first search in Controls order that tests a control before its children; a null
        /// text matches any text. In MainForm the panel comes before titleBar, so
        /// Find&lt;Label&gt;(form, null) returns lblStatus, not the title label.
        /// </summary>
        private static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && (text == null || c.Text == text))
                    return t;
                var inner = Find<T>(c, text);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        [Fact]
        public void Start_MainWindowShowsSavedDefaultChannel()
        {
            // The config goes through a save and load, so the label reflects what was read back
            // from disk.
            Program.SaveConfig(Config("wan2", ServerPort));
            Program.Config = Program.LoadConfig();
            using (var form = new MainForm())
            {
                Assert.Contains("外网2 (WAN2)", Find<Label>(form, null).Text);
                Assert.NotNull(Find<Button>(form, "进入系统"));
                Assert.NotNull(Find<Button>(form, "高级设置"));
            }
        }

        [Fact]
        public void LoadConfig_MissingOrUnreadableFileGivesDefaults()
        {
            Assert.Equal(new AppConfig().LanUrl, Program.LoadConfig().LanUrl);
            // The config folder may not exist yet in a fresh home folder, so it is created before
            // the bad file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Program.GetConfigPath()));
            File.WriteAllText(Program.GetConfigPath(), "{ not json");
            Assert.Equal(new AppConfig().Wan2Url, Program.LoadConfig().Wan2Url);
        }

        [Fact]
        public void Launch_AutoFallsToWan2AndOpensEdgeAtZoom()
        {
            // LAN's check hits the closed port, so auto moves on to WAN2. Wan2Url uses localhost,
            // which lets the Preferences check tell whose host was written.
            Program.Config.LanHealth = "http://127.0.0.1:" + ClosedPort + "/health";
            Program.Config.Wan2Url = "http://localhost:" + ServerPort + "/admin/";
            Assert.Null(Program.Launch());

            string dir = Path.Combine(home, "SmartFactory", "EdgeProfile");
            string edge = null;
            // Launch returns before the logged process writes its line, so this polls for up to 50
            // × 100 ms = 5 s.
            for (int i = 0; i < 50 && edge == null; i++)
            {
                Thread.Sleep(100);
                edge = File.Exists(log) ? File.ReadAllLines(log).FirstOrDefault(l => l.StartsWith("msedge.exe")) : null;
            }
            Assert.Equal("msedge.exe --user-data-dir=" + dir + " " + Program.Config.Wan2Url, edge);
            // The kill of an Edge on that profile comes first.
            Assert.StartsWith("powershell.exe SF_PROFILE_DIR=" + dir + " ", File.ReadAllLines(log)[0]);
            string prefs = File.ReadAllText(Path.Combine(dir, "Default", "Preferences"));
            Assert.Contains("\"localhost\":{\"last_modified\"", prefs);
            // LastMode is saved as the channel actually opened, while DefaultMode stays "auto".
            Assert.Equal("wan2", Program.LoadConfig().LastMode);
        }

        [Theory]
        [InlineData("funnel", "/health", "外网 (Funnel)")]
        [InlineData("lan", "/missing", "内网 (LAN)")]
        [InlineData("unknown", "/missing", "内网 (LAN)、外网2 (WAN2)")]
        public void Launch_FailedCheckStartsNothing(string mode, string healthPath, string named)
        {
            // Every channel starts on the closed port. LAN and WAN2 checks then go to the server,
            // and only Tailscale's check is sure to answer. Funnel fails by refused connection,
            // and lan fails on a 404 from /missing. An unknown mode names both LAN and WAN2 but
            // never Tailscale, although Tailscale's check would pass.
            var cfg = Config(mode, ClosedPort);
            cfg.LanHealth = "http://127.0.0.1:" + ServerPort + healthPath;
            cfg.Wan2Health = cfg.LanHealth;
            cfg.TailscaleHealth = "http://127.0.0.1:" + ServerPort + "/health";
            Program.Config = cfg;

            string result = Program.Launch();

            Assert.Contains(named, result);
            Assert.DoesNotContain("Tailscale", result);
            // No log means no process was started, and no config file means nothing was saved on
            // failure.
            Assert.False(File.Exists(log));
            Assert.False(File.Exists(Program.GetConfigPath()));
        }

        [Fact]
        public void VerifyAdminLogin_AsksTheServerFoundAsAuto()
        {
            Assert.Null(Program.VerifyAdminLogin("admin", "secret", out string token));
            Assert.False(string.IsNullOrEmpty(token));

            Assert.Contains("密码错误", Program.VerifyAdminLogin("admin", "wrong", out token));
            Assert.Null(token);

            // With every channel on the closed port, the login cannot reach any server.
            Program.Config = Config("auto", ClosedPort);
            Assert.Contains("无法连接服务器", Program.VerifyAdminLogin("admin", "secret", out token));
        }

        [Fact]
        public void LoginForm_RightPasswordGrantsAdmin()
        {
            // A failed check would show a MessageBox, so the click comes only after a passing one.
            Assert.Null(Program.VerifyAdminLogin("admin", "secret", out _));
            using (var form = new LoginForm())
            {
                // The form is shown because PerformClick raises Click only on a control that can
                // be selected, which needs it to be visible.
                form.Show();
                // The text boxes are taken one level below the form's direct children, and their
                // order gives user first, password second.
                var boxes = form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).ToList();
                boxes[0].Text = "admin";
                boxes[1].Text = "secret";
                Find<Button>(form, "确认").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            Assert.True(Program.HasAdminGrant());
        }

        [Fact]
        public void SettingsForm_SavedResultReadsBack()
        {
            // Any non-null token counts as a grant here.
            Program.GrantAdmin("token");
            Program.Config.LastMode = "lan";
            AppConfig result;
            using (var form = new SettingsForm(Program.Config))
            {
                form.Show();
                // With the grant the test channels lose their （需管理员验证） label.
                var combo = Find<ComboBox>(form, null);
                Assert.Equal("Tailscale", combo.Items[2]);
                // WAN2, not a test channel: a refused save would show a MessageBox.
                combo.SelectedIndex = 3;
                // The padding checks that the saved LanUrl comes back trimmed.
                Find<TextBox>(form, null).Text = " http://127.0.0.1:1/changed/ ";
                Find<Button>(form, "保存设置").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                result = form.ResultConfig;
            }
            // The form does not save; the caller saves, as MainForm does after OK.
            Program.SaveConfig(result);

            AppConfig read = Program.LoadConfig();
            Assert.Equal("wan2", read.DefaultMode);
            Assert.Equal("http://127.0.0.1:1/changed/", read.LanUrl);
            // Fields the form did not touch, and LastMode, are expected to pass through unchanged.
            Assert.Equal(Program.Config.Wan2Health, read.Wan2Health);
            Assert.Equal("lan", read.LastMode);
        }

        [Theory]
        [InlineData("tailscale", true)]
        [InlineData("funnel", true)]
        [InlineData("auto", false)]
        [InlineData("lan", false)]
        [InlineData("wan2", false)]
        public void IsDevMode_OnlyTestChannels(string mode, bool dev)
        {
            Assert.Equal(dev, Program.IsDevMode(mode));
        }
    }
}
