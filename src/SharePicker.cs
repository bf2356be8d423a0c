/*
 * A small modal dialog that lists share names and, when closed with OK (by the button, Enter or a
 * double-click), builds \\server\share from the chosen name.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanTester;

/// <summary>Lets the user pick one of a server's shares.</summary>
sealed class SharePicker : Form
{
    readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
    readonly string _server;

    /// <summary>\\server\share of the chosen name, null when none was chosen.</summary>
    public string Selected { get; private set; }

    public SharePicker(string server, string[] names)
    {
        // Trailing backslashes are trimmed so the built path has a single separator before the
        // share name.
        _server = server.Trim().TrimEnd('\\');
        Text = "Shares on " + _server;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(320, 300);

        _list.Items.AddRange(names);
        // Preselects the first share so OK works without a click.
        if (names.Length > 0) _list.SelectedIndex = 0;

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        // The right-to-left flow puts Cancel, added first, at the far right, with OK to its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 8, 0) };
        body.Controls.Add(_list);
        Controls.Add(body);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        _list.DoubleClick += (_, _) =>
        {
            if (_list.SelectedItem != null) DialogResult = DialogResult.OK;
        };
        // Selected is set on every close, so Cancel or the title bar's close button leaves it
        // null.
        FormClosing += (_, _) =>
        {
            Selected = DialogResult == DialogResult.OK && _list.SelectedItem != null
                ? _server + @"\" + _list.SelectedItem
                : null;
        };
    }
}
