using System;
using System.IO;
using Xunit;

public sealed class PolicyTests
{
    [Fact]
    public void ValidateRootRefusesRootsProfileAgentDataAndLinks()
    {
        string temp = Path.Combine(Path.GetTempPath(), "mirevio-roots-" + Guid.NewGuid().ToString("N"));
        string agentData = Path.Combine(SupportDesktop.DataDirectory, "shared");
        Directory.CreateDirectory(Path.Combine(temp, "real"));
        Directory.CreateDirectory(agentData);
        using (var link = System.Diagnostics.Process.Start("ln", "-s \"" + Path.Combine(temp, "real") + "\" \"" + Path.Combine(temp, "link") + "\"")) link.WaitForExit();
        try
        {
            Assert.Equal("Choose an existing local folder, not a drive root or network share.", Record.Exception(() => FileAccessPolicy.ValidateRoot("/")).Message);
            Assert.Equal("Choose an existing local folder, not a drive root or network share.", Record.Exception(() => FileAccessPolicy.ValidateRoot(Path.Combine(temp, "missing"))).Message);
            Assert.Equal("Choose a specific support folder rather than the entire user profile.", Record.Exception(() => FileAccessPolicy.ValidateRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))).Message);
            Assert.Equal("Agent configuration and Windows folders cannot be shared as a file workspace.", Record.Exception(() => FileAccessPolicy.ValidateRoot(agentData)).Message);
            Assert.Equal("Agent configuration and Windows folders cannot be shared as a file workspace.", Record.Exception(() => FileAccessPolicy.ValidateRoot(Path.GetDirectoryName(SupportDesktop.DataDirectory))).Message);
            Assert.Equal("Linked and cloud-placeholder folders are not supported.", Record.Exception(() => FileAccessPolicy.ValidateRoot(Path.Combine(temp, "link"))).Message);
            Assert.Equal(Path.Combine(temp, "real"), FileAccessPolicy.ValidateRoot(Path.Combine(temp, "real") + "/"));
        }
        finally { Directory.Delete(temp, true); }
    }

    [Theory]
    [InlineData(" 127.0.0.1 ", "127.0.0.1")]
    [InlineData("::1", "::1")]
    [InlineData("support.example.com.", "support.example.com.")]
    public void ValidateTargetAcceptsHostsAndAddresses(string value, string expected)
    {
        Assert.Equal(expected, AgentConnectivityPage.ValidateTarget(value));
    }

    [Theory]
    [InlineData("")]
    [InlineData("host; rm -rf /")]
    [InlineData("-n 100 host")]
    [InlineData("a..b")]
    [InlineData("host name")]
    public void ValidateTargetRefusesCommandsOptionsAndMalformedNames(string value)
    {
        Assert.IsType<ArgumentException>(Record.Exception(() => AgentConnectivityPage.ValidateTarget(value)));
    }
}
