/*
 * Builds the borderless launcher window and wires its two actions to the static Program state. The
 * window has a drawn title bar with its own close button, a status label and two buttons. The
 * launch button calls Program.Launch on the UI thread and reports either the channel that was
 * opened or the returned error. The settings button asks for an admin login when no grant is held,
 * then hands Program.Config to SettingsForm; only on OK does it replace, save and re-display the
 * config. Program.Config must be set before the form is constructed, because the constructor
 * already reads it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartFactoryLauncher
{
    /// <summary>
    /// Main window: the default channel, the launch and the 高级设置 entry. Its ✕ ends the program.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shared by the constructor, the launch handler and ShowDefaultChannel. It must be
        /// assigned before ShowDefaultChannel first runs, or that call dereferences null.
        /// </summary>
        private Label lblStatus;

        public MainForm()
        {
            Text = "智能工厂";
            Size = new Size(380, 210);
            // With no system border, the title panel below and its ✕ button take the place of the
            // window caption.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.BgDark;
            Font = Theme.FontNormal;

            Panel titleBar = new Panel
            {
                BackColor = Theme.BgPanel,
                Height    = 42,
                Dock      = DockStyle.Top
            };
            Label lblT = new Label
            {
                Text      = "  智能工厂",
                ForeColor = Theme.GoldLight,
                Font      = Theme.FontTitle,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Button btnX = new Button
            {
                Text      = "✕",
                Width     = 42,
                Dock      = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.BgPanel,
                ForeColor = Theme.Gold,
                Font      = new Font("微软雅黑", 10F),
                Cursor    = Cursors.Hand
            };
            btnX.FlatAppearance.BorderSize = 0;
            btnX.Click += (s, e) => Close();
            // Docking is laid out from the last-added control backwards, so btnX (Right) takes its
            // strip first and lblT (Fill) gets what is left. Adding them in the other order would
            // let the label cover the button.
            titleBar.Controls.Add(lblT);
            titleBar.Controls.Add(btnX);

            Panel panel = new Panel
            {
                BackColor = Theme.BgDark,
                Dock      = DockStyle.Fill
            };

            lblStatus = new Label
            {
                ForeColor = Theme.Gold,
                Left      = 30,
                Top       = 30,
                Width     = 320,
                Height    = 40
            };
            // Runs after lblStatus exists. It shows DefaultMode, which can be "auto", rather than
            // any channel actually opened.
            ShowDefaultChannel();

            Button btnLaunch = new Button
            {
                Text         = "进入系统",
                Left         = 30,
                Top          = 100,
                Width        = 150,
                Height       = 40,
                BackColor    = Theme.Gold,
                ForeColor    = Theme.TextDark,
                FlatStyle    = FlatStyle.Flat,
                Font         = Theme.FontBtn,
                Cursor       = Cursors.Hand
            };
            btnLaunch.FlatAppearance.BorderSize = 0;
            Button btnSettings = new Button
            {
                Text         = "高级设置",
                Left         = 200,
                Top          = 100,
                Width        = 150,
                Height       = 40,
                BackColor    = Theme.BgPanel,
                ForeColor    = Theme.Gold,
                FlatStyle    = FlatStyle.Flat,
                Font         = Theme.FontBtn,
                Cursor       = Cursors.Hand
            };
            btnSettings.FlatAppearance.BorderColor = Theme.Gold;
            btnSettings.FlatAppearance.BorderSize  = 1;

            panel.Controls.AddRange(new Control[] { lblStatus, btnLaunch, btnSettings });
            // Same docking rule as the title bar: titleBar is added last, so it claims the top 42
            // pixels first and the Fill panel takes the rest. Swapping these two lines would put
            // the panel under the bar.
            Controls.Add(panel);
            Controls.Add(titleBar);

            // Launch blocks the UI thread, so the disabled button and wait cursor are the only
            // feedback while checks run. The finally block restores both even if Launch throws,
            // and such an exception still leaves the handler.
            btnLaunch.Click += (s, e) =>
            {
                btnLaunch.Enabled = false;
                Cursor = Cursors.WaitCursor;
                string result;
                try
                {
                    result = Program.Launch();
                }
                finally
                {
                    btnLaunch.Enabled = true;
                    Cursor = Cursors.Default;
                }
                // A null result means success. The label then names LastMode, not DefaultMode,
                // because with "auto" the opened channel is the one Launch recorded. For example,
                // if the LAN check fails and WAN2 answers, LastMode becomes "wan2" and the label
                // names WAN2.
                if (result == null)
                    lblStatus.Text = "已打开：" + Program.ChannelName(Program.Config.LastMode);
                else
                    MessageBox.Show(result, "无法进入系统", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };

            btnSettings.Click += (s, e) =>
            {
                // Skipping the check still opens the settings, where the test channels stay locked.
                if (!Program.HasAdminGrant())
                {
                    // The login dialog is modal and owned by this window, and its DialogResult is
                    // not read here. A passing login records the grant through Program, and
                    // SettingsForm then sees that grant.
                    using (var login = new LoginForm())
                    {
                        login.ShowDialog(this);
                    }
                }
                using (var settings = new SettingsForm(Program.Config))
                {
                    // Cancel or closing the dialog leaves Program.Config, the saved file and the
                    // label untouched.
                    if (settings.ShowDialog(this) != DialogResult.OK)
                        return;
                    // The in-memory config is replaced before saving. If SaveConfig throws, Launch
                    // already uses the new settings, but the label is not refreshed.
                    Program.Config = settings.ResultConfig;
                    Program.SaveConfig(Program.Config);
                }
                ShowDefaultChannel();
            };
        }

        /// <summary>
        /// Reads Program.Config on every call instead of caching it, so after settings are saved
        /// the label follows the replaced object.
        /// </summary>
        private void ShowDefaultChannel()
        {
            lblStatus.Text = "默认通道：" + Program.ChannelName(Program.Config.DefaultMode);
        }
    }
}
