/*
 * Builds a modal approval dialog that lists what a technician asks to do. The caller reads the
 * result of ShowDialog: Approve yields DialogResult.Yes and Deny yields DialogResult.No.
 */
using Lanrelin.RemoteAgent.Core;

namespace Lanrelin.RemoteAgent.Tray;

public sealed class ConsentForm : Form
{
    public ConsentForm(string technician, RequestedControls controls)
    {
        Text = "Remote support approval required";
        Width = 500; Height = 380;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;

        // Screen viewing and keyboard and mouse control are always listed. Each true flag adds one
        // more bullet, so with all four flags false the dialog shows exactly two.
        var requested = new List<string> { "View your screen", "Control keyboard and mouse" };
        if (controls.Clipboard) requested.Add("Use the clipboard");
        if (controls.FileTransfer) requested.Add("Transfer files (not supported by this agent version)");
        if (controls.AdminElevation) requested.Add("Request administrative elevation (not supported by this agent version)");
        if (controls.Record) requested.Add("Record the session (not supported by this agent version)");

        var label = new Label
        {
            Text = $"{technician} is requesting a remote support session.\n\nRequested access:\n• {string.Join("\n• ", requested)}\n\nYou can stop the session at any time from the visible banner or tray icon.",
            Dock = DockStyle.Fill,
            Padding = new Padding(20),
            AutoSize = false
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var cancel = new Button { Text = "Deny", DialogResult = DialogResult.No, AutoSize = true };
        var accept = new Button { Text = "Approve", DialogResult = DialogResult.Yes, AutoSize = true };
        // With right-to-left flow the first button added sits rightmost, so Approve appears to the
        // right of Deny.
        buttons.Controls.Add(accept);
        buttons.Controls.Add(cancel);
        Controls.Add(label);
        Controls.Add(buttons);
        // Enter presses Approve and Escape presses Deny, and each closes the dialog with that
        // button's result.
        AcceptButton = accept;
        CancelButton = cancel;
    }
}
