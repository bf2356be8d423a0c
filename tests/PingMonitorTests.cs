/*
 * Runs a PingMonitor against a real host for a short while and checks its counters, samples and
 * log. It also checks how HostFromUnc extracts the server name from a UNC path. PingFor is the
 * shared driver for the ping tests: it sets the clock, starts, polls and stops the monitor, then
 * hands it back for inspection. Because pings continue between polls, the tests accept Sent values
 * at or above the requested count.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace LanTester.Tests;

public class PingMonitorTests
{
    static PingMonitor PingFor(string host, int count)
    {
        // Clock must be set before Start, since sample timestamps are read from it.
        var monitor = new PingMonitor { Clock = Stopwatch.StartNew() };
        monitor.Start(host, 50, 500, 32);
        var wait = Stopwatch.StartNew();
        while (monitor.Sent < count && wait.ElapsedMilliseconds < 15000) Thread.Sleep(20);
        monitor.Stop();
        return monitor;
    }

    [Fact]
    public void LoopbackAnswersEveryPing()
    {
        var monitor = PingFor("127.0.0.1", 5);
        var samples = monitor.Samples.ToArray();

        Assert.True(monitor.Sent >= 5);
        Assert.Equal(0, monitor.Lost);
        Assert.Equal(0, monitor.LossPercent);
        // After Stop there is exactly one sample per ping sent.
        Assert.Equal(monitor.Sent, samples.Length);
        Assert.All(samples, s => Assert.False(s.Lost));
        Assert.All(samples, s => Assert.True(s.Ms >= 0));
        Assert.True(samples.Last().T > samples.First().T);
        Assert.Empty(monitor.Log);
    }

    [Fact]
    public void AHostThatDoesNotResolveLosesEveryPingAndLogsItOnce()
    {
        // The .invalid top-level name is reserved and never resolves, so every ping fails.
        var monitor = PingFor("no-such-host.invalid", 3);

        Assert.True(monitor.Sent >= 3);
        Assert.Equal(monitor.Sent, monitor.Lost);
        Assert.Equal(100, monitor.LossPercent);
        Assert.All(monitor.Samples, s => Assert.True(s.Lost));
        // Repeated losses produce a single log entry, not one per ping.
        Assert.Contains("lost", Assert.Single(monitor.Log));
    }

    [Theory]
    [InlineData(@"\\server\share\dir", "server")]
    [InlineData(@"\\server", "server")]
    [InlineData(@"\\", "")]
    public void HostFromUncTakesTheServer(string unc, string host)
    {
        // The host is the text after the leading backslashes up to the next one, so a bare "\\"
        // gives an empty string.
        Assert.Equal(host, PingMonitor.HostFromUnc(unc));
    }
}
