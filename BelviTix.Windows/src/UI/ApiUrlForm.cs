/*
 * Modal dialog that shows the current API base URL in an editable text box and exposes the edited
 * text through ApiUrl after it closes. Save and Cancel set the dialog result directly, and Enter
 * and Escape are mapped to them. While the dialog is open, labels are re-read from the
 * localization table whenever the app language changes. That subscription is removed when the form
 * closes, so the shared store stops holding a reference to the form.
 */
using System.Windows.Forms;
using BelviTix.Windows.L10n;

namespace BelviTix.Windows.UI;

internal sealed class ApiUrlForm : Form
{
    private readonly TextBox _url;
    private readonly Label _label;
    private readonly Button _saveBtn;
    private readonly Button _cancelBtn;

    /// <summary>
    /// Returned untrimmed; the tray's caller trims it, strips trailing slashes and rejects blank
    /// text.
    /// </summary>
    public string ApiUrl => _url.Text;

    public ApiUrlForm(string current)
    {
        Text = Loc.T("apiUrl.title");
        Width = 420;
        Height = 160;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _label = new Label { Text = Loc.T("apiUrl.label"), Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 12, 12, 0) };
        _url = new TextBox { Text = current, Dock = DockStyle.Top, Margin = new Padding(12) };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
        _cancelBtn = new Button { Text = Loc.T("login.cancel"), DialogResult = DialogResult.Cancel };
        _saveBtn = new Button { Text = Loc.T("apiUrl.save"), DialogResult = DialogResult.OK };
        // With right-to-left flow the first button added sits at the far right, so Cancel appears
        // to the right of Save.
        buttons.Controls.Add(_cancelBtn);
        buttons.Controls.Add(_saveBtn);

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        // Among top-docked controls the one added later docks first, so the label, added last,
        // sits on top with the text box below it.
        panel.Controls.Add(_url);
        panel.Controls.Add(_label);
        Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = _saveBtn;
        CancelButton = _cancelBtn;
        AppLanguageStore.Shared.Changed += RefreshLabels;
        FormClosed += (_, _) => AppLanguageStore.Shared.Changed -= RefreshLabels;
    }

    /// <summary>
    /// Reassigns every string the constructor took from Loc.T, so an open dialog switches language
    /// in place.
    /// </summary>
    private void RefreshLabels()
    {
        Text = Loc.T("apiUrl.title");
        _label.Text = Loc.T("apiUrl.label");
        _cancelBtn.Text = Loc.T("login.cancel");
        _saveBtn.Text = Loc.T("apiUrl.save");
    }
}
