using Lanrelin.RemoteAgent.Core;

public class IpcMessageTests
{
    [Fact]
    public void MessageWithSessionSurvivesALineOfJson()
    {
        var controls = new RequestedControls(true, false, true, false);
        var session = new PendingSession("s-1", "pending", "attended", controls, "Ada", "wss://relay.example/r", 60, 15);
        var message = new IpcMessage(IpcMessageType.SessionTransport, "s-1", AgentState.InSession, RequestedControls: controls, Session: session, ControlsApproved: true);

        var line = message.Serialize();

        Assert.DoesNotContain('\n', line);
        Assert.Contains("\"type\":\"SessionTransport\"", line);
        Assert.Equal(message, IpcMessage.Deserialize(line));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"session_id\":\"s-1\"}")]
    public void LineThatIsNotAMessageGivesNull(string line) => Assert.Null(IpcMessage.Deserialize(line));
}
