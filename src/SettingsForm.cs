/*
 * Lets an admin edit the launcher's AppConfig: the default channel, four channel addresses and
 * four health-check addresses. The constructor copies values from the passed config into controls,
 * stacking them with a running y offset. On save, a new AppConfig is built from the trimmed box
 * text plus the original LastMode, exposed through ResultConfig, and the dialog closes with OK. A
 * default mode that Program.IsDevMode flags is refused unless Program.HasAdminGrant is true, and
 * the dialog then stays open. ResultConfig is set on every save click, even a refused one, so only
 * DialogResult.OK marks it as accepted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartFactoryLauncher
{
    public class SettingsForm : Form
    {
        private TextBox txtLanUrl;
        private TextBox txtTsUrl;
        private TextBox txtFunnelUrl;
        private TextBox txtWan2Url;
        private TextBox txtLanHealth;
        private TextBox txtTsHealth;
        private TextBox txtFunnelHealth;
        private TextBox txtWan2Health;
        private ComboBox cboDefault;
        /// <summary>
        /// Built fresh on each save click; members not copied from the boxes keep whatever
        /// AppConfig's constructor gives them, except LastMode, which is carried over from
        /// currentCfg.
        /// </summary>
        public AppConfig ResultConfig { get; private set; }
        /// <summary>
        /// Kept only so the save handler can carry LastMode over; the other values are read into
        /// the boxes once, by the constructor.
        /// </summary>
        private AppConfig currentCfg;

        public SettingsForm(AppConfig cfg)
        {
            currentCfg = cfg;
            Text = "高级设置（管理员）";
            // A height of 680 minus the 42-pixel title bar leaves 638 for the panel; the button
            // row ends at 534 + 34 = 568 (see the y trace below), so it fits.
            Size = new Size(520, 680);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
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
                Text      = "  高级设置",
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
            btnX.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            titleBar.Controls.Add(lblT);
            titleBar.Controls.Add(btnX);

            Panel panel = new Panel
            {
                BackColor = Theme.BgDark,
                Dock      = DockStyle.Fill,
                Padding   = new Padding(25, 18, 25, 18)
            };

            // Running top offset inside the panel; each block places itself at y and then advances
            // it. Trace: combo block 0, separator 60, address fields 75, 127, 179 and 231, second
            // separator 291, health fields 306, 358, 410 and 462, buttons 534.
            int y = 0;
            // Shared width for the combo box, the separators and every text box: 450 pixels from
            // Left 25 ends at 475, inside the 520-wide form.
            const int w = 450;

            Label lblDefault = new Label
            {
                Text      = "默认通道",
                ForeColor = Theme.Gold,
                Left      = 25,
                Top       = y,
                Width     = 120,
                Height    = 20
            };
            cboDefault = new ComboBox
            {
                Left          = 25,
                Top           = y + 22,
                Width         = w,
                Height        = 28,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor     = Theme.BgInput,
                ForeColor     = Theme.GoldLight,
                FlatStyle     = FlatStyle.Flat,
                Font          = Theme.FontNormal
            };
            // Read once at construction, so the labels for indexes 2 and 4 reflect the grant at
            // that moment; the save handler checks the grant again when clicked.
            bool hasAdmin = Program.HasAdminGrant();
            // Item order is the contract with both switch statements: index 0 auto, 1 lan, 2
            // tailscale, 3 wan2, 4 funnel. Reordering here without changing both switches would
            // save the wrong mode.
            cboDefault.Items.AddRange(new object[] {
                "自动检测(最优，仅生产通道)",
                "内网 (LAN)",
                hasAdmin ? "Tailscale" : "Tailscale（需管理员验证）",
                "外网2 (WAN2公网)",
                hasAdmin ? "外网 (Funnel)" : "外网 (Funnel)（需管理员验证）"
            });
            // An unrecognised or null DefaultMode leaves idx at 0, so the dialog shows auto and,
            // if left unchanged, saves auto.
            int idx = 0;
            switch (cfg.DefaultMode)
            {
                case "auto": idx = 0; break;
                case "lan": idx = 1; break;
                case "tailscale": idx = 2; break;
                case "wan2": idx = 3; break;
                case "funnel": idx = 4; break;
            }
            cboDefault.SelectedIndex = idx;
            panel.Controls.AddRange(new Control[] { lblDefault, cboDefault });
            y += 60;

            Panel sep1 = new Panel
            {
                BackColor = Theme.Gold,
                Height    = 1,
                Left      = 25,
                Top       = y,
                Width     = w
            };
            panel.Controls.Add(sep1);
            y += 15;

            // AddField returns each new box through out and moves y down by 52, so the call order
            // here is both the visual order and the layout order.
            AddField(panel, "内网地址", cfg.LanUrl, out txtLanUrl, ref y, w);
            AddField(panel, "Tailscale地址", cfg.TailscaleUrl, out txtTsUrl, ref y, w);
            AddField(panel, "外网2(WAN2)地址", cfg.Wan2Url, out txtWan2Url, ref y, w);
            AddField(panel, "外网Funnel地址", cfg.FunnelUrl, out txtFunnelUrl, ref y, w);
            y += 8;

            Panel sep2 = new Panel
            {
                BackColor = Theme.Gold,
                Height    = 1,
                Left      = 25,
                Top       = y,
                Width     = w
            };
            panel.Controls.Add(sep2);
            y += 15;

            AddField(panel, "内网健康检查", cfg.LanHealth, out txtLanHealth, ref y, w);
            AddField(panel, "Tailscale健康检查", cfg.TailscaleHealth, out txtTsHealth, ref y, w);
            AddField(panel, "外网2健康检查", cfg.Wan2Health, out txtWan2Health, ref y, w);
            AddField(panel, "Funnel健康检查", cfg.FunnelHealth, out txtFunnelHealth, ref y, w);
            y += 20;

            Button btnSave = new Button
            {
                Text         = "保存设置",
                Left         = 140,
                Top          = y,
                Width        = 110,
                Height       = 34,
                BackColor    = Theme.Gold,
                ForeColor    = Theme.TextDark,
                FlatStyle    = FlatStyle.Flat,
                Font         = Theme.FontBtn,
                Cursor       = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            Button btnCancel = new Button
            {
                Text         = "取消",
                Left         = 270,
                Top          = y,
                Width        = 110,
                Height       = 34,
                BackColor    = Theme.BgPanel,
                ForeColor    = Theme.Gold,
                FlatStyle    = FlatStyle.Flat,
                Font         = Theme.FontBtn,
                Cursor       = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            btnCancel.FlatAppearance.BorderColor = Theme.Gold;
            btnCancel.FlatAppearance.BorderSize  = 1;

            panel.Controls.AddRange(new Control[] { btnSave, btnCancel });
            Controls.Add(panel);
            Controls.Add(titleBar);

            AcceptButton = btnSave;
            CancelButton = btnCancel;

            btnSave.Click += (s, e) =>
            {
                // A new object rather than an edit of currentCfg, so a refused or cancelled save
                // leaves the caller's config untouched.
                ResultConfig = new AppConfig();
                switch (cboDefault.SelectedIndex)
                {
                    case 0: ResultConfig.DefaultMode = "auto"; break;
                    case 1: ResultConfig.DefaultMode = "lan"; break;
                    case 2: ResultConfig.DefaultMode = "tailscale"; break;
                    case 3: ResultConfig.DefaultMode = "wan2"; break;
                    case 4: ResultConfig.DefaultMode = "funnel"; break;
                    // SelectedIndex is -1 when nothing is selected; that and any other index fall
                    // back to auto.
                    default: ResultConfig.DefaultMode = "auto"; break;
                }
                // Trimmed but not otherwise validated, so an empty box is saved as an empty
                // string.
                ResultConfig.LanUrl        = txtLanUrl.Text.Trim();
                ResultConfig.TailscaleUrl  = txtTsUrl.Text.Trim();
                ResultConfig.Wan2Url       = txtWan2Url.Text.Trim();
                ResultConfig.FunnelUrl     = txtFunnelUrl.Text.Trim();
                ResultConfig.LanHealth     = txtLanHealth.Text.Trim();
                ResultConfig.TailscaleHealth = txtTsHealth.Text.Trim();
                ResultConfig.Wan2Health    = txtWan2Health.Text.Trim();
                ResultConfig.FunnelHealth  = txtFunnelHealth.Text.Trim();
                ResultConfig.LastMode      = currentCfg.LastMode;

                // 不允许把测试通道设为默认并保存（需有效管理员会话）
                if (Program.IsDevMode(ResultConfig.DefaultMode) && !Program.HasAdminGrant())
                {
                    // Returns without setting DialogResult, so the dialog stays open for another
                    // choice; ResultConfig already holds the refused values at this point.
                    MessageBox.Show(
                        "默认通道不能是测试通道：当前没有有效的管理员授权。\n请先在「高级设置」入口完成管理员验证。",
                        "不允许保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        /// <summary>
        /// Adds a label and a text box at the current y and advances y by 52: the label sits at y
        /// (20 high) and the box at y+22 (28 high), leaving 2 pixels below the box. Example: y=75
        /// puts the label at 75 and the box at 97, and returns y=127.
        /// </summary>
        private void AddField(Panel parent, string label, string value,
            out TextBox textBox, ref int y, int width)
        {
            Label lbl = new Label
            {
                Text      = label,
                ForeColor = Theme.Gold,
                Left      = 25,
                Top       = y,
                Width     = 200,
                Height    = 20
            };
            textBox = new TextBox
            {
                Left        = 25,
                Top         = y + 22,
                Width       = width,
                Height      = 28,
                Text        = value,
                BackColor   = Theme.BgInput,
                ForeColor   = Theme.GoldLight,
                BorderStyle = BorderStyle.FixedSingle,
                Font        = Theme.FontNormal
            };
            parent.Controls.AddRange(new Control[] { lbl, textBox });
            y += 52;
        }
    }
}
