/*
 * Checks BootstrapperOptions.TryParse on argument arrays. Option names match regardless of case,
 * /quiet and /qn both turn on quiet mode, and each refused set gives null options with one exact
 * reason.
 */
using Lanrelin.RemoteAgent.Core;

public class BootstrapperOptionsTests
{
    [Theory]
    [InlineData("/quiet")]
    [InlineData("/QN")]
    public void ParsesAGoodSet(string quiet)
    {
        Assert.True(BootstrapperOptions.TryParse(["/token", "abc-1_2.~", "/API", "https://rackapp.example", "/relay", "ws://127.0.0.1:5080/relay", quiet], out var options, out var error));
        Assert.Equal(new BootstrapperOptions("abc-1_2.~", new Uri("https://rackapp.example"), new Uri("ws://127.0.0.1:5080/relay"), true), options);
        Assert.Null(error);
    }

    [Theory]
    [InlineData("A value is required after /relay.", "/token", "abc", "/api", "https://rackapp.example", "/relay")]
    [InlineData("Unknown option: /proxy.", "/token", "abc", "/proxy", "x")]
    [InlineData("The enrollment token is not valid.", "/token", "abc def", "/api", "https://rackapp.example")]
    [InlineData("The RackApp API address is missing or must use HTTPS.", "/token", "abc", "/api", "http://rackapp.example")]
    [InlineData("The relay address must use WSS.", "/token", "abc", "/api", "https://rackapp.example", "/relay", "ws://relay.example")]
    public void RefusesWithAReason(string reason, params string[] args)
    {
        Assert.False(BootstrapperOptions.TryParse(args, out var options, out var error));
        Assert.Null(options);
        Assert.Equal(reason, error);
    }
}
