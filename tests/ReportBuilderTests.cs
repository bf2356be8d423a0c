/*
 * Builds a fixed ten-second ReportData in which only the ping counts, dropouts, I/O errors and
 * minimum throughput vary. It renders each case through ReportBuilder.Build and searches the HTML
 * for the expected verdict. It also checks that the latency card, the packet loss text and the png
 * series appear only when pings were sent.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace LanTester.Tests;

public class ReportBuilderTests
{
    /// <summary>A ten-second run, filled the way MainForm.ExportReport fills it.</summary>
    static ReportData Run(int pingSent, int pingLost, int dropouts, int ioErrors, double minMbps)
    {
        // A fixed start keeps End, Duration and the event time consistent at ten seconds apart.
        var start = new DateTime(2026, 12, 1, 10, 0, 0);
        var samples = new List<Sample>();
        // Builds 40 samples spaced 0.25 s apart, from 0.25 s to 10 s. Each has a ping of 0.4, or
        // -1 when no pings were sent. Only sample 20, at 5 s, is flagged lost, and only when
        // pingLost is above zero.
        for (int i = 1; i <= 40; i++)
            samples.Add(new Sample(i * 0.25, 80, pingSent > 0 ? 0.4 : -1, pingLost > 0 && i == 20));
        return new ReportData
        {
            Share = @"\\server\share",
            PingHost = pingSent > 0 ? "server" : "",
            Threads = 4,
            BlockKb = 1024,
            Unbuffered = true,
            PingIntervalMs = 200,
            Start = start,
            End = start.AddSeconds(10),
            Duration = 10,
            TotalBytes = 800L * 1048576,
            IoErrors = ioErrors,
            AvgMbps = 80,
            PeakMbps = 90,
            MinMbps = minMbps,
            AvgPing = pingSent > 0 ? 0.4 : 0,
            MinPing = pingSent > 0 ? 0.3 : 0,
            MaxPing = pingSent > 0 ? 0.9 : 0,
            PingSent = pingSent,
            PingLost = pingLost,
            Dropouts = dropouts,
            WorstDropout = dropouts > 0 ? 2.5 : 0,
            DropoutRanges = dropouts > 0 ? new List<(double Start, double End)> { (4, 6.5) } : new List<(double Start, double End)>(),
            Events = new List<(DateTime Time, string Message)> { (start, "TEST STARTED: \\\\server\\share") },
            Samples = samples
        };
    }

    /// <summary>
    /// The cases change one figure at a time from a clean run. Two lost pings, or a minimum of 10,
    /// each give reservations. Adding a dropout to the lost pings gives problems, and so do three
    /// I/O errors even with ping unused.
    /// </summary>
    [Theory]
    [InlineData(50, 0, 0, 0, 70.0, "Stable")]
    [InlineData(50, 2, 0, 0, 70.0, "Mostly stable, with reservations")]
    [InlineData(50, 0, 0, 0, 10.0, "Mostly stable, with reservations")]
    [InlineData(50, 2, 1, 0, 70.0, "Problems detected")]
    [InlineData(0, 0, 0, 3, 70.0, "Problems detected")]
    public void VerdictFollowsTheFigures(int sent, int lost, int dropouts, int errors, double minMbps, string verdict)
    {
        string html = ReportBuilder.Build(Run(sent, lost, dropouts, errors, minMbps));

        Assert.Contains("<strong>" + verdict + "</strong>", html);
    }

    [Fact]
    public void LatencyPartsOnlyWhenPingsWereSent()
    {
        string withPing = ReportBuilder.Build(Run(50, 2, 0, 0, 70));
        string withoutPing = ReportBuilder.Build(Run(0, 0, 0, 0, 70));

        Assert.Contains("id=\"card-png\"", withPing);
        Assert.Contains("Packet loss", withPing);
        // 2 lost out of 50 sent gives 2 / 50 = 4.00 %.
        Assert.Contains("2 lost pings (4.00 %)", withPing);
        Assert.Contains(",png:[", withPing);
        Assert.DoesNotContain("id=\"card-png\"", withoutPing);
        Assert.DoesNotContain("Packet loss", withoutPing);
        Assert.DoesNotContain(",png:[", withoutPing);
        // With no pings sent, the report says ping was not used instead of leaving the section out
        // silently.
        Assert.Contains("not used", withoutPing);
    }
}
