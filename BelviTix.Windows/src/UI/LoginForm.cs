/*
 * Modal email-and-password sign-in dialog. Clicking Sign in does not close the dialog; it runs an
 * asynchronous login through the cloud client instead. On success the returned tokens are saved
 * and the dialog closes with OK. Any failure shows the exception message in red and re-enables the
 * button for another try. Cancel or Escape closes the dialog with Cancel and saves nothing. The
 * title and placeholders follow app language changes until the form closes.
 */
using System.Windows.Forms;
using BelviTix.Windows.L10n;
using BelviTix.Windows.Services;

namespace BelviTix.Windows.UI;

internal sealed class LoginForm : Form
{
    private readonly TextBox _email;
    private readonly TextBox _password;
    private readonly Label _status;

    public LoginForm(ConfigStore config, TokenStore tokens, CloudClient cloud)
    {
        Text = Loc.T("login.title");
        Width = 360;
        Height = 220;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _email = new TextBox { PlaceholderText = Loc.T("login.email"), Dock = DockStyle.Top };
        _password = new TextBox { PlaceholderText = Loc.T("login.password"), UseSystemPasswordChar = true, Dock = DockStyle.Top };
        _status = new Label { Dock = DockStyle.Bottom, Height = 40, ForeColor = System.Drawing.Color.DarkRed };

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        // Controls added later dock first, so the email box ends up topmost, the password box sits
        // below it, and the status label stays at the bottom.
        panel.Controls.Add(_status);
        panel.Controls.Add(_password);
        panel.Controls.Add(_email);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12),
        };
        var cancel = new Button { Text = Loc.T("login.cancel"), DialogResult = DialogResult.Cancel };
        // DialogResult.None keeps a click from closing the form, so it stays open while the login
        // runs and after a failure.
        var ok = new Button { Text = Loc.T("login.signIn"), DialogResult = DialogResult.None };
        // The async lambda is fire-and-forget from the click event; SignInAsync catches the
        // login's exceptions itself.
        ok.Click += async (_, _) => await SignInAsync(cloud, tokens, ok);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        // The fill panel is added before the bottom button strip, so the strip docks first and the
        // panel takes the remaining space.
        Controls.Add(panel);
        Controls.Add(buttons);
        // Enter triggers sign-in and Escape cancels.
        AcceptButton = ok;
        CancelButton = cancel;
        AppLanguageStore.Shared.Changed += RefreshLabels;
        FormClosed += (_, _) => AppLanguageStore.Shared.Changed -= RefreshLabels;
    }

    private void RefreshLabels()
    {
        Text = Loc.T("login.title");
        _email.PlaceholderText = Loc.T("login.email");
        _password.PlaceholderText = Loc.T("login.password");
    }

    private async Task SignInAsync(CloudClient cloud, TokenStore tokens, Button ok)
    {
        // Disabled while the request is in flight so a second click or Enter cannot start a
        // parallel login.
        ok.Enabled = false;
        _status.ForeColor = System.Drawing.Color.DarkRed;
        _status.Text = Loc.T("login.signingIn");
        try
        {
            // The email is trimmed, but the password is sent exactly as typed.
            var auth = await cloud.LoginAsync(_email.Text.Trim(), _password.Text);
            // Tokens are stored before the form closes, so a caller that sees OK can use them at
            // once.
            tokens.Save(auth.AccessToken, auth.RefreshToken);
            _status.ForeColor = System.Drawing.Color.DarkGreen;
            _status.Text = Loc.T("login.signedInOk");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // The status colour is still red from the start of the attempt; the button is
            // re-enabled so the user can retry.
            _status.Text = ex.Message;
            ok.Enabled = true;
        }
    }
}
