/*
 * Shows the agent's state, message, technician and device support code, and raises StopRequested
 * from its stop button. The owner pushes new values through UpdateStatus, which also decides
 * whether stopping is allowed.
 */
using Lanrelin.RemoteAgent.Core;

namespace Lanrelin.RemoteAgent.Tray;

public sealed class StatusForm : Form
{
    private readonly Label _state;
    private readonly Label _message;
    private readonly Label _technician;
    private readonly TextBox _deviceId;
    private readonly Button _stop;

    public event EventHandler? StopRequested;

    public StatusForm()
    {
        _state = new Label { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        // A maximum width of 420 with height 0 lets long messages wrap and grow downward.
        _message = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };
        _technician = new Label { AutoSize = true };
        // A read-only text box lets the code be selected but not edited.
        _deviceId = new TextBox { ReadOnly = true, Width = 300 };
        _stop = new Button { Text = "Stop active session", Enabled = false, AutoSize = true };
        Text = "Lanrelin Remote Support Agent";
        Width = 500; Height = 310;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        var copy = new Button { Text = "Copy support code", AutoSize = true };
        // A blank or whitespace-only code is not copied, and the clipboard is left as it was.
        copy.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(_deviceId.Text)) Clipboard.SetText(_deviceId.Text); };
        _stop.Click += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20), WrapContents = false };
        panel.Controls.Add(new Label { Text = "Connection status", AutoSize = true });
        panel.Controls.Add(_state);
        panel.Controls.Add(_message);
        panel.Controls.Add(_technician);
        panel.Controls.Add(new Label { Text = "Device support code", AutoSize = true, Margin = new Padding(3, 15, 3, 3) });
        panel.Controls.Add(_deviceId);
        panel.Controls.Add(copy);
        panel.Controls.Add(_stop);
        Controls.Add(panel);
    }

    /// <summary>
    /// A null message or technician clears that label, but a null deviceId keeps the last code
    /// shown, so callers can pass null when they don't know it.
    /// </summary>
    public void UpdateStatus(AgentState state, string? message, string? technician, string? deviceId)
    {
        _state.Text = state.ToString();
        _message.Text = message ?? "";
        _technician.Text = technician is null ? "" : $"Technician: {technician}";
        if (deviceId is not null) _deviceId.Text = deviceId;
        // Stopping is enabled only in InSession or ControlEnabled; every other state disables the
        // button.
        _stop.Enabled = state is AgentState.InSession or AgentState.ControlEnabled;
    }
}
