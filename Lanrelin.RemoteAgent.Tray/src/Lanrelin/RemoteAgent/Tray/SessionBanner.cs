/*
 * Shows a small always-on-top window near the top-right of the primary screen while a session
 * runs. It raises StopRequested when the user clicks Stop or tries to close it.
 */
using Lanrelin.RemoteAgent.Core;

namespace Lanrelin.RemoteAgent.Tray;

public sealed class SessionBanner : Form
{
    public event EventHandler? StopRequested;

    public SessionBanner(string technician)
    {
        Text = "Lanrelin Remote Support";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        Width = 560;
        Height = 85;
        BackColor = Color.FromArgb(255, 239, 180);
        // With no primary screen a 1280x720 area is assumed, which puts the banner's left edge at
        // 1280 - 560 - 20 = 700.
        var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        Location = new Point(workingArea.Right - Width - 20, workingArea.Top + 20);
        var label = new Label { Text = $"Remote support session in progress — {technician}", AutoSize = true, Location = new Point(15, 26), Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        var stop = new Button { Text = "Stop", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(465, 18) };
        stop.Click += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);
        Controls.Add(label); Controls.Add(stop);
        // A user close is cancelled and turned into a stop request, so the banner stays until its
        // owner disposes it.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; StopRequested?.Invoke(this, EventArgs.Empty); } };
    }
}
