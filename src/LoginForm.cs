/*
 * Shows a borderless dialog that asks for an admin ID and password, built entirely in the
 * constructor from Theme colors and fonts. Pressing confirm or Enter passes the trimmed ID and the
 * untrimmed password to Program.VerifyAdminLogin. A null return counts as success: the token it
 * gives out is handed to Program.GrantAdmin and the dialog closes with OK. Any other return is
 * shown as a warning, and the password box is cleared for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartFactoryLauncher
{
    public class LoginForm : Form
    {
        private TextBox txtUser;
        private TextBox txtPass;

        public LoginForm()
        {
            Text = "管理员验证";
            Size = new Size(380, 240);
            // With no system border the form has no caption or close box, so the custom title bar
            // and its ✕ button below stand in for them.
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
                Text      = "  管理员验证",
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
            // Sets Cancel explicitly because this button is not the form's CancelButton, so the
            // caller sees the same result as pressing 取消 or Escape.
            btnX.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            titleBar.Controls.Add(lblT);
            // Docking follows reverse z-order, so btnX, added last, claims its 42-pixel strip on
            // the right first and lblT fills what remains.
            titleBar.Controls.Add(btnX);

            Panel panel = new Panel
            {
                BackColor = Theme.BgDark,
                Dock      = DockStyle.Fill,
                Padding   = new Padding(30, 20, 30, 20)
            };

            // Children use absolute Left/Top, so the panel's Padding does not move them; positions
            // count from the panel's top-left corner, just under the 42-pixel title bar.
            Label lblUser = new Label
            {
                Text      = "管理员ID",
                ForeColor = Theme.Gold,
                Left      = 30,
                Top       = 15,
                Width     = 100,
                Height    = 20
            };
            txtUser = new TextBox
            {
                Left        = 30,
                Top         = 38,
                Width       = 300,
                Height      = 28,
                BackColor   = Theme.BgInput,
                ForeColor   = Theme.GoldLight,
                BorderStyle = BorderStyle.FixedSingle,
                Font        = Theme.FontNormal
            };

            Label lblPass = new Label
            {
                Text      = "密码",
                ForeColor = Theme.Gold,
                Left      = 30,
                Top       = 75,
                Width     = 100,
                Height    = 20
            };
            // Masks typed characters, but the text itself is read unchanged and is never trimmed
            // before verification, unlike the ID.
            txtPass = new TextBox
            {
                Left                 = 30,
                Top                  = 98,
                Width                = 300,
                Height               = 28,
                BackColor            = Theme.BgInput,
                ForeColor            = Theme.GoldLight,
                BorderStyle          = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true,
                Font                 = Theme.FontNormal
            };

            // Has no DialogResult, unlike btnCancel, so a click does not close the dialog by
            // itself; the Click handler below decides between closing with OK and staying open
            // after a failed check.
            Button btnOk = new Button
            {
                Text         = "确认",
                Left         = 130,
                Top          = 140,
                Width        = 95,
                Height       = 32,
                BackColor    = Theme.Gold,
                ForeColor    = Theme.TextDark,
                FlatStyle    = FlatStyle.Flat,
                Font         = Theme.FontBtn,
                Cursor       = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;
            Button btnCancel = new Button
            {
                Text         = "取消",
                Left         = 235,
                Top          = 140,
                Width        = 95,
                Height       = 32,
                BackColor    = Theme.BgPanel,
                ForeColor    = Theme.Gold,
                FlatStyle    = FlatStyle.Flat,
                Font         = Theme.FontBtn,
                Cursor       = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            btnCancel.FlatAppearance.BorderColor = Theme.Gold;
            btnCancel.FlatAppearance.BorderSize  = 1;

            panel.Controls.AddRange(new Control[] { lblUser, txtUser, lblPass, txtPass, btnOk, btnCancel });
            Controls.Add(panel);
            // Added after panel so it is docked first and takes the top 42 pixels; the Fill panel
            // then gets the remaining height.
            Controls.Add(titleBar);

            // Enter triggers btnOk's Click handler; Escape triggers btnCancel, whose DialogResult
            // closes the dialog with Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            btnOk.Click += (s, e) =>
            {
                string user = txtUser.Text.Trim();
                // The button stays disabled and the cursor shows wait while the call runs
                // synchronously on the UI thread; the finally block restores both even if the call
                // throws.
                btnOk.Enabled = false;
                Cursor = Cursors.WaitCursor;
                string token;
                string result;
                try
                {
                    result = Program.VerifyAdminLogin(user, txtPass.Text, out token);
                }
                finally
                {
                    btnOk.Enabled = true;
                    Cursor = Cursors.Default;
                }
                // A null result means success, and any non-null string is treated as the message
                // to show; the token is used only on success.
                if (result == null)
                {
                    Program.GrantAdmin(token);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show(result, "验证失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Only the password is cleared; the ID stays so the user can retype just the
                    // password.
                    txtPass.Clear();
                    txtPass.Focus();
                }
            };

        }
    }
}
