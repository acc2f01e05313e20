/*
 * Keeps an IPC connection to the agent service and turns each incoming message into UI on the UI
 * thread: status updates, the consent dialog and the session banner. It also starts or stops the
 * relay transport when told. _sessionId holds the current session; stop requests from the menu,
 * banner or status window are only sent on to the service. ExitThreadCore cancels the shared token
 * that ends the background loops, then disposes everything.
 */
using Lanrelin.RemoteAgent.Core;
using System.Diagnostics;

namespace Lanrelin.RemoteAgent.Tray;

public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly StatusForm _status;
    private SessionBanner? _banner;
    /// <summary>
    /// Set by SessionStarted or SessionTransport and cleared by SessionEnded; while it is null no
    /// stop request or transport-ended report is sent.
    /// </summary>
    private string? _sessionId;
    /// <summary>
    /// Shared by the connect loop, relay start and activity reporting; cancelled only in
    /// ExitThreadCore.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly AgentIpcClient _ipc = new();
    private readonly RustDeskRelayBackend _relay = new();

    public TrayApplicationContext()
    {
        _status = new StatusForm();
        // Creates the window handle now, so OnMessage can marshal onto this thread before the
        // status window is ever shown.
        _ = _status.Handle;
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Shield,
            Text = "Lanrelin Remote Support Agent",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _icon.DoubleClick += (_, _) => ShowStatus();
        _status.StopRequested += (_, _) => StopSessionAsync();
        // Closing the status window only hides it, so it can be reopened from the tray; only
        // sign-out and shutdown close it.
        _status.FormClosing += (_, e) => { if (e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; _status.Hide(); } };
        _ipc.MessageReceived += OnMessage;
        // A relay end is reported to the service only while a session id is known.
        _relay.Ended += async (_, e) =>
        {
            if (_sessionId is not null)
                await _ipc.SendAsync(new IpcMessage(IpcMessageType.SessionTransportEnded, _sessionId, Message: e.Reason));
        };
        _ = ConnectLoopAsync();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Status", null, (_, _) => ShowStatus());
        menu.Items.Add("Stop active session", null, async (_, _) => await StopSessionAsync());
        menu.Items.Add("Open logs", null, (_, _) => OpenLogs());
        menu.Items.Add("Uninstall help", null, (_, _) => MessageBox.Show(
            "Open Windows Settings > Apps > Installed apps, select Lanrelin Remote Support Agent, and choose Uninstall.",
            "Uninstall Lanrelin Agent"));
        return menu;
    }

    /// <summary>
    /// Connects, asks for status, then checks IsConnected every second. A dropped connection
    /// reconnects at once, while an IO, timeout or cancellation error shows "Service disconnected"
    /// and waits five seconds first.
    /// </summary>
    private async Task ConnectLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await _ipc.ConnectAsync(_stop.Token);
                _status.UpdateStatus(AgentState.Connecting, "Connected to service", null, null);
                await _ipc.SendAsync(new IpcMessage(IpcMessageType.StatusRequest));
                while (_ipc.IsConnected && !_stop.IsCancellationRequested)
                    await Task.Delay(1000, _stop.Token);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
            {
                _status.UpdateStatus(AgentState.Connecting, "Service disconnected", null, null);
                // Once shutdown is requested the delay is skipped and the while condition ends the
                // loop.
                if (!_stop.IsCancellationRequested) await Task.Delay(5000, _stop.Token);
            }
        }
    }

    private void OnMessage(object? sender, IpcMessage message)
    {
        // Messages can arrive on another thread, so the call is re-posted to the status window's
        // thread; this works before the window is shown because its handle was created in the
        // constructor.
        if (_status.InvokeRequired) { _status.BeginInvoke(new Action(() => OnMessage(sender, message))); return; }
        switch (message.Type)
        {
            case IpcMessageType.StatusResponse:
                _status.UpdateStatus(message.State ?? AgentState.Connecting, message.Message, message.TechnicianName, message.DeviceId);
                break;
            case IpcMessageType.AccessRequest:
                ShowConsent(message);
                break;
            case IpcMessageType.SessionStarted:
                _sessionId = message.SessionId;
                _status.UpdateStatus(message.State ?? AgentState.InSession, "Remote support session in progress", message.TechnicianName, message.DeviceId);
                ShowBanner(message.TechnicianName ?? "support technician");
                break;
            case IpcMessageType.SessionEnded:
                _sessionId = null;
                // The banner is removed by disposing it, because its own close button only
                // requests a stop.
                _banner?.Dispose(); _banner = null;
                _status.UpdateStatus(AgentState.Ready, message.Message ?? "Session ended", null, message.DeviceId);
                break;
            case IpcMessageType.SessionTransport:
                // Not awaited, so the UI thread is free while the relay connects; StartRelayAsync
                // reports its own failures.
                _ = StartRelayAsync(message);
                break;
            case IpcMessageType.SessionTransportStop:
                _ = _relay.StopAsync();
                break;
            case IpcMessageType.EnrollmentFailed:
                _icon.ShowBalloonTip(10000, "Lanrelin Agent enrollment", message.Message ?? "Enrollment failed.", ToolTipIcon.Error);
                _status.UpdateStatus(AgentState.EnrollmentRequired, message.Message, null, null);
                break;
        }
    }

    private void ShowConsent(IpcMessage message)
    {
        // A missing name or control set falls back to a generic name and all-false controls, which
        // still lists screen viewing and input control.
        using var form = new ConsentForm(message.TechnicianName ?? "A support technician", message.RequestedControls ?? new RequestedControls(false, false, false, false));
        // ShowDialog blocks here until the dialog closes; any result other than Approve counts as
        // a denial.
        bool approved = form.ShowDialog() == DialogResult.Yes;
        _ = _ipc.SendAsync(new IpcMessage(IpcMessageType.AccessDecision, SessionId: message.SessionId, ControlsApproved: approved));
    }

    private void ShowBanner(string technician)
    {
        _banner?.Dispose();
        _banner = new SessionBanner(technician);
        _banner.StopRequested += async (_, _) => await StopSessionAsync();
        _banner.Show();
    }

    private async Task StartRelayAsync(IpcMessage message)
    {
        // Messages without session details or an id are ignored.
        if (message.Session is null || message.SessionId is null) return;
        _sessionId = message.SessionId;
        try
        {
            bool started = await _relay.StartAsync(message.Session, message.Session.RelayUrl, _stop.Token);
            // The service is told started or failed; only a successful start begins activity
            // reporting.
            await _ipc.SendAsync(new IpcMessage(started ? IpcMessageType.SessionTransportStarted : IpcMessageType.SessionTransportFailed, message.SessionId));
            if (started) _ = ReportRelayActivityAsync(message.SessionId, _stop.Token);
        }
        catch (Exception ex)
        {
            await _ipc.SendAsync(new IpcMessage(IpcMessageType.SessionTransportFailed, message.SessionId, Message: ex.Message));
        }
    }

    /// <summary>
    /// Every five seconds, sends one SessionActivity if the relay's last remote input time has
    /// moved past the last reported value. Stops when the session id changes or shutdown cancels
    /// the token.
    /// </summary>
    private async Task ReportRelayActivityAsync(string sessionId, CancellationToken ct)
    {
        var lastReported = _relay.LastRemoteInputAt;
        while (!ct.IsCancellationRequested && _sessionId == sessionId)
        {
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            if (_relay.LastRemoteInputAt > lastReported)
            {
                lastReported = _relay.LastRemoteInputAt;
                await _ipc.SendAsync(new IpcMessage(IpcMessageType.SessionActivity, sessionId));
            }
        }
    }

    private async Task StopSessionAsync()
    {
        // Does nothing when no session is known.
        if (_sessionId is not null) await _ipc.SendAsync(new IpcMessage(IpcMessageType.StopSession, _sessionId));
    }

    private void ShowStatus()
    {
        _status.Show();
        _status.Activate();
    }

    private static void OpenLogs()
    {
        var logDir = Path.Combine(AgentConfigStore.DefaultDirectory, "logs");
        // Creates the folder first so Explorer can open it even before any log exists.
        Directory.CreateDirectory(logDir);
        Process.Start(new ProcessStartInfo("explorer.exe", logDir) { UseShellExecute = true });
    }

    protected override void ExitThreadCore()
    {
        // Cancels the shared token before disposing anything the loops use.
        _stop.Cancel();
        _icon.Visible = false;
        _icon.Dispose();
        _banner?.Dispose();
        _status.Dispose();
        // The relay and IPC client are disposed asynchronously, but here each is waited on in
        // turn, relay first.
        _relay.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _ipc.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _stop.Dispose();
        base.ExitThreadCore();
    }
}
