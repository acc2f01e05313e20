/*
 * Drives the real tray UI through its named pipe. TrayFixture starts TrayApplicationContext on an
 * STA thread, accepts its pipe connection in place of the service and keeps the first line the
 * tray sends. The tests send IpcMessage lines, wait on the UI thread until forms or labels change
 * and read private fields by reflection. This covers the status window, the consent and banner
 * forms, transport failure, enrollment errors and the tray menu. All tests share one tray and one
 * pipe, so each test must read every reply it causes, or the next test reads it instead.
 */
using System.IO.Pipes;
using System.Reflection;
using Lanrelin.RemoteAgent.Core;
using Lanrelin.RemoteAgent.Tray;

/// <summary>
/// Starts the tray as Program.cs does, on its own UI thread, with a byte-mode pipe server in the
/// agent service's place.
/// </summary>
public sealed class TrayFixture : IDisposable
{
    /// <summary>
    /// One instance on the pipe name the tray connects to, so only one fixture can exist at a time.
    /// </summary>
    private readonly NamedPipeServerStream _service = new("LanrelinRemoteAgent", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    private readonly StreamReader _fromTray;
    private readonly StreamWriter _toTray;
    private readonly Thread _ui;
    /// <summary>
    /// Assigned on the UI thread and read elsewhere only after the started event is set.
    /// </summary>
    public TrayApplicationContext Tray = null!;
    public IpcMessage FirstMessage;

    public TrayFixture()
    {
        var started = new ManualResetEventSlim();
        // The context is created on this thread, so its forms belong to the thread that runs the
        // message loop.
        _ui = new Thread(() =>
        {
            Tray = new TrayApplicationContext();
            started.Set();
            Application.Run(Tray);
        });
        // Windows Forms needs a single-threaded apartment on its UI thread.
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        // The tray connects while it starts. A connection that does not arrive within 20 seconds
        // fails the fixture.
        Assert.True(_service.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(20)));
        started.Wait();
        _fromTray = new StreamReader(_service);
        // AutoFlush sends each line to the tray at once, with no flush call.
        _toTray = new StreamWriter(_service) { AutoFlush = true };
        // The constructor consumes this first line, so it is kept here for a test to check.
        FirstMessage = Next();
    }

    public void Send(IpcMessage message) => _toTray.WriteLine(message.Serialize());

    public IpcMessage Next()
    {
        // Waits at most ten seconds for one line from the tray, and fails the test otherwise.
        var line = _fromTray.ReadLineAsync();
        Assert.True(line.Wait(TimeSpan.FromSeconds(10)), "The tray sent nothing.");
        return IpcMessage.Deserialize(line.Result)!;
    }

    /// <summary>
    /// Reads a private instance field of owner, or of the tray when owner is null. A wrong name
    /// throws NullReferenceException, because GetField gives null.
    /// </summary>
    public T Field<T>(string name, object? owner = null) => (T)(owner ?? Tray).GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner ?? Tray);

    /// <summary>
    /// Runs action through the status window's Invoke, so it executes on the UI thread and its
    /// result comes back to the caller.
    /// </summary>
    public T OnUi<T>(Func<T> action) => (T)Field<StatusForm>("_status").Invoke(action);

    /// <summary>
    /// Polls on the UI thread until probe gives a value other than null or false.
    /// </summary>
    public T Until<T>(Func<T> probe)
    {
        // Up to 100 tries, 100 ms apart, which is about ten seconds before the timeout.
        for (var tries = 0; tries < 100; tries++, Thread.Sleep(100))
        {
            var value = OnUi(probe);
            // false.Equals(value) catches a boxed false, so a bool probe succeeds only on true.
            if (value is not null && !false.Equals(value)) return value;
        }
        throw new TimeoutException("The tray did not get there.");
    }

    /// <summary>
    /// Finds the first open form of type T; when text is given, the form's caption must also equal
    /// it.
    /// </summary>
    public T OpenForm<T>(string? text = null) where T : Form => Until(() => Application.OpenForms.OfType<T>().FirstOrDefault(form => text is null || form.Text == text))!;

    public void Dispose()
    {
        // ExitThread runs on the UI thread and ends Application.Run, so the thread can be joined
        // before the pipe is closed.
        OnUi(() => { Tray.ExitThread(); return 0; });
        _ui.Join(TimeSpan.FromSeconds(10));
        _service.Dispose();
    }
}

public sealed class TrayTests(TrayFixture tray) : IClassFixture<TrayFixture>
{
    private const string SessionId = "s-42";

    /// <summary>
    /// Text of the status window's private _state label, which the tests compare with AgentState
    /// names.
    /// </summary>
    private string StateText() => tray.Field<Label>("_state", tray.Field<StatusForm>("_status")).Text;

    [Fact]
    public void AsksForStatusOnConnectAndEnablesStopOnlyInASession()
    {
        Assert.Equal(IpcMessageType.StatusRequest, tray.FirstMessage.Type);
        var status = tray.Field<StatusForm>("_status");
        // Sends every AgentState in turn. Stop must be enabled only for InSession and
        // ControlEnabled.
        foreach (var state in Enum.GetValues(typeof(AgentState)).Cast<AgentState>())
        {
            tray.Send(new IpcMessage(IpcMessageType.StatusResponse, State: state, Message: "Connected to RackApp", DeviceId: "DEV-7"));
            // Waits, because the label changes only after the UI thread has handled the message.
            tray.Until(() => StateText() == state.ToString());
            Assert.Equal(state is AgentState.InSession or AgentState.ControlEnabled, tray.OnUi(() => tray.Field<Button>("_stop", status).Enabled));
        }
        Assert.Equal("Connected to RackApp", tray.OnUi(() => tray.Field<Label>("_message", status).Text));
        Assert.Equal("DEV-7", tray.OnUi(() => tray.Field<TextBox>("_deviceId", status).Text));
    }

    [Fact]
    public void StatusWindowHidesWhenTheUserClosesItButNotAtShutdown()
    {
        var status = tray.Field<StatusForm>("_status");
        // Calls the protected OnFormClosing by reflection with a given close reason and reports
        // whether the handler cancelled the close.
        bool Cancelled(CloseReason reason) => tray.OnUi(() =>
        {
            var closing = new FormClosingEventArgs(reason, false);
            typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(status, new object[] { closing });
            return closing.Cancel;
        });
        // A close by the user is cancelled, so the window only hides. A Windows shutdown must be
        // let through.
        Assert.True(Cancelled(CloseReason.UserClosing));
        Assert.False(Cancelled(CloseReason.WindowsShutDown));
    }

    [Fact]
    public void AccessRequestAsksForConsentAndSendsTheDecision()
    {
        // Runs once approving and once denying. Each round reads its AccessDecision, so the pipe
        // is empty for the next round.
        foreach (var approve in new[] { true, false })
        {
            // Asks for the clipboard and for recording. The consent text must list those two and
            // not file transfer.
            tray.Send(new IpcMessage(IpcMessageType.AccessRequest, SessionId, TechnicianName: "Ada", RequestedControls: new RequestedControls(true, false, false, true)));
            var consent = tray.OpenForm<ConsentForm>();
            var text = tray.OnUi(() => consent.Controls.OfType<Label>().Single().Text);
            Assert.Contains("Ada is requesting", text);
            Assert.Contains("Use the clipboard", text);
            Assert.Contains("Record the session", text);
            Assert.DoesNotContain("Transfer files", text);
            // Presses the form's AcceptButton or CancelButton, and ControlsApproved in the reply
            // must match the choice.
            tray.OnUi(() => { ((Button)(approve ? consent.AcceptButton : consent.CancelButton)).PerformClick(); return 0; });
            Assert.Equal(new IpcMessage(IpcMessageType.AccessDecision, SessionId, ControlsApproved: approve), tray.Next());
        }
    }

    [Fact]
    public void SessionShowsTheBannerWhoseStopAndCloseAskToStopUntilItEnds()
    {
        tray.Send(new IpcMessage(IpcMessageType.SessionStarted, SessionId, TechnicianName: "Ada"));
        var banner = tray.OpenForm<SessionBanner>();
        // Both the banner's button and closing the banner only ask the service to stop. The state
        // stays InSession until SessionEnded arrives.
        tray.OnUi(() => { banner.Controls.OfType<Button>().Single().PerformClick(); return 0; });
        Assert.Equal(new IpcMessage(IpcMessageType.StopSession, SessionId), tray.Next());
        tray.OnUi(() => { banner.Close(); return 0; });
        Assert.Equal(new IpcMessage(IpcMessageType.StopSession, SessionId), tray.Next());
        Assert.Equal("InSession", StateText());

        // After SessionEnded the banner must close and the state must return to Ready.
        tray.Send(new IpcMessage(IpcMessageType.SessionEnded, SessionId));
        tray.Until(() => !Application.OpenForms.OfType<SessionBanner>().Any());
        Assert.Equal("Ready", StateText());
    }

    [Fact]
    public void TransportWithoutRustDeskFails()
    {
        // The relay is port 9 on loopback. With no RustDesk listening, the tray must answer
        // SessionTransportFailed.
        var session = new PendingSession(SessionId, "approved", "attended", new RequestedControls(false, false, false, false), "Ada", "ws://127.0.0.1:9/relay", 60, 15);
        tray.Send(new IpcMessage(IpcMessageType.SessionTransport, SessionId, Session: session));
        Assert.Equal(new IpcMessage(IpcMessageType.SessionTransportFailed, SessionId), tray.Next());
    }

    [Fact]
    public void EnrollmentFailureShowsInTheStatusWindow()
    {
        // The message must show in the status window, and the state label must switch to
        // EnrollmentRequired.
        tray.Send(new IpcMessage(IpcMessageType.EnrollmentFailed, Message: "The token has expired."));
        tray.Until(() => StateText() == "EnrollmentRequired");
        Assert.Equal("The token has expired.", tray.OnUi(() => tray.Field<Label>("_message", tray.Field<StatusForm>("_status")).Text));
    }

    [Fact]
    public void MenuOpensTheLogsFolderAndShowsUninstallHelp()
    {
        // Puts a fake explorer.exe shell script first on PATH. The script writes its first
        // argument to a file, so the test can see which folder the tray asked to open. This relies
        // on a Unix shell and chmod.
        var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
        System.Diagnostics.Process.Start("chmod", $"+x {bin}/explorer.exe").WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        var menu = tray.Field<NotifyIcon>("_icon").ContextMenuStrip!.Items.Cast<ToolStripItem>();

        tray.OnUi(() => { menu.Single(item => item.Text == "Open logs").PerformClick(); return 0; });
        // The logs folder under AgentConfigStore.DefaultDirectory must exist after the click.
        var logs = Path.Combine(AgentConfigStore.DefaultDirectory, "logs");
        Assert.True(Directory.Exists(logs));
        // The script runs in its own process, so its output file is polled for up to five seconds.
        for (var tries = 0; tries < 50 && !File.Exists(opened); tries++) Thread.Sleep(100);
        Assert.Equal(logs, File.ReadAllText(opened).Trim());

        // BeginInvoke only queues the click and returns at once, so OnUi does not wait for the
        // click handler. The test then finds the help window and closes it.
        tray.OnUi(() => tray.Field<StatusForm>("_status").BeginInvoke(new Action(() => menu.Single(item => item.Text == "Uninstall help").PerformClick())));
        var help = tray.OpenForm<Form>("Uninstall Lanrelin Agent");
        tray.OnUi(() => { help.Close(); return 0; });
        Directory.Delete(bin, true);
    }
}
