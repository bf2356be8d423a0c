using System;
using System.Collections.Generic;

namespace LanTester;

/// <summary>One UI tick of a run: time (s), throughput (MB/s), last good ping (-1: none yet) and whether a ping was lost.</summary>
readonly record struct Sample(double T, double Mbps, double PingMs, bool Lost);

/// <summary>Everything the HTML report needs about a finished (or running) test.</summary>
sealed class ReportData
{
    public string Share { get; set; } = "";
    public string PingHost { get; set; } = "";
    public int Threads { get; set; }
    public int BlockKb { get; set; }
    public bool Unbuffered { get; set; }
    public int PingIntervalMs { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public double Duration { get; set; }
    public long TotalBytes { get; set; }
    public int IoErrors { get; set; }
    public double AvgMbps { get; set; }
    public double PeakMbps { get; set; }
    public double MinMbps { get; set; }
    public double AvgPing { get; set; }
    public double MinPing { get; set; }
    public double MaxPing { get; set; }
    public int PingSent { get; set; }
    public int PingLost { get; set; }
    public int Dropouts { get; set; }
    public double WorstDropout { get; set; }
    public List<(double Start, double End)> DropoutRanges { get; set; } = new List<(double Start, double End)>();
    public List<(DateTime Time, string Message)> Events { get; set; } = new List<(DateTime Time, string Message)>();
    public List<Sample> Samples { get; set; } = new List<Sample>();

    public bool HasPing => PingSent > 0;
    public double LossPercent => PingSent > 0 ? PingLost * 100.0 / PingSent : 0;
}
