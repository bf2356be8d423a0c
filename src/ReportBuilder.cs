/*
 * Builds one HTML page from a finished test's ReportData. Build groups the raw samples into
 * buckets once. It then appends the header, verdict, stat tiles, one or two SVG charts, event log,
 * setup table, a collapsible data table and the footer to a single StringBuilder. The same bucket
 * list feeds the charts, the data table and an object literal written into a script block. That
 * literal is emitted just before the inlined tooltip script, which looks it up by chart id and
 * assumes the fixed SVG geometry declared here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace LanTester;

/// <summary>Turns a test into a self-contained HTML report - nothing to install, no charting library.</summary>
static class ReportBuilder
{
    /// <summary>
    /// Upper bound on how many buckets Aggregate produces. It picks a group size that keeps the
    /// count at or under this, so the chart polygons, the data table and the embedded chart data
    /// stay small.
    /// </summary>
    const int MaxBuckets = 480;

    // Fixed SVG geometry. The image always renders viewBox-sized and CSS/JS scale it to the card,
    // so the plot area coordinates can be fixed in user space.
    const double W = 1000, H = 300;
    /// <summary>
    /// The padding leaves room for the Y tick labels on the left, drawn right-aligned at PadL - 8,
    /// and for the X tick labels at the bottom, drawn at H - 10.
    /// </summary>
    const double PadL = 58, PadR = 16, PadT = 14, PadB = 30;
    /// <summary>
    /// The tooltip script hard-codes 58, 926 and a width of 1000. Changing PadL, PadR or W here
    /// needs the same change in Script, or the crosshair and the nearest-point lookup stop lining
    /// up with the drawing.
    /// </summary>
    const double PlotW = W - PadL - PadR;      // 926
    const double PlotH = H - PadT - PadB;      // 256

    /// <summary>Version string; set by the caller.</summary>
    public static string AppVersion = "v.1.0.0";
    /// <summary>
    /// Shown escaped as the footer link text. Like AppVersion, it is a static that can be replaced
    /// before Build runs.
    /// </summary>
    public static string AppCopyright = "(C) SOLTAVEX.NET";
    public const string AppSite = "soltavex.net";

    /// <summary>
    /// Returns the complete report as one string. The sections appear in the order they are
    /// appended below, and the CSS and script are inlined, so the result can be saved directly as a
    /// .html file.
    /// </summary>
    public static string Build(ReportData d)
    {
        // Computed once and reused by both charts, the data table and the chart data, so all of
        // them show the same intervals.
        var buckets = Aggregate(d.Samples);

        // Starts with 256 KiB of capacity; the builder grows if the page turns out larger.
        var sb = new StringBuilder(256 * 1024);
        sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // Dates use the invariant culture, so the title reads the same whatever the machine's
        // regional settings are.
        sb.Append("<title>LANtester report - ").Append(Esc(d.Share)).Append(" - ").Append(d.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("</title>\n");
        sb.Append("<style>\n").Append(Css).Append("\n</style>\n</head>\n<body>\n<main class=\"wrap\">\n");

        AppendHeader(sb, d);
        AppendVerdict(sb, d);
        AppendStats(sb, d);
        // The throughput chart is always drawn. A non-null dropoutBands list also switches its
        // legend to the dropout key.
        AppendChartCard(sb, "thr", "Throughput", "Read from " + d.Share, "MB/s", buckets,
            b => b.Min, b => b.Avg, b => b.Max, d.Duration, dropoutBands: d.DropoutRanges, fmt: "0.0");

        if (d.HasPing)
        {
            // Vertical marks on the latency chart wherever a ping was lost - it's the same time axis.
            var lostMarks = buckets.Where(b => b.Lost > 0).Select(b => b.T).ToList();
            // Only buckets with at least one ping reading are plotted, matching the filter
            // BuildChartJson uses for png, so the tooltip data and the drawn points agree. The
            // loss marks come from all buckets, so a bucket where every ping was lost still gets a
            // mark even though it has no point.
            AppendChartCard(sb, "png", "Latency", "ICMP ping to " + d.PingHost, "ms", buckets.Where(b => b.PingAvg >= 0).ToList(),
                b => b.PingMin, b => b.PingAvg, b => b.PingMax, d.Duration, marks: lostMarks, fmt: "0.00");
        }

        AppendEvents(sb, d);
        AppendSettings(sb, d);
        AppendTable(sb, d, buckets);
        AppendFooter(sb, d);

        // CHARTS must come before Script, because the script reads CHARTS[plot.dataset.chart] for
        // every .plot element as soon as it runs.
        sb.Append("</main>\n<script>\n").Append(BuildChartJson(d, buckets)).Append('\n').Append(Script).Append("\n</script>\n</body>\n</html>\n");
        return sb.ToString();
    }

    // ---- page sections ---------------------------------------------------

    static void AppendHeader(StringBuilder sb, ReportData d)
    {
        sb.Append("<header class=\"head\">\n  <h1>Network adapter stress test</h1>\n");
        sb.Append("  <p class=\"sub\">").Append(Esc(d.Share));
        // The ping host is escaped like the share name, since both are arbitrary strings placed
        // into HTML text.
        if (d.HasPing) sb.Append(" &middot; ping ").Append(Esc(d.PingHost));
        // End is printed as a clock time only; Hms(Duration) supplies the length of the run.
        sb.Append(" &middot; ").Append(d.Start.ToString("d MMM yyyy, HH:mm:ss", CultureInfo.InvariantCulture))
          .Append(" &rarr; ").Append(d.End.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
          .Append(" &middot; ").Append(Hms(d.Duration)).Append("</p>\n</header>\n");
    }

    /// <summary>
    /// Chooses one of three levels, and bad wins over warn. Any dropout or I/O error is bad.
    /// Otherwise a lost ping, or a minimum below a quarter of the average, is warn. Example:
    /// AvgMbps 100 and MinMbps 20 gives 20 &lt; 25, so the level is warn with the reason
    /// "throughput dipped to 20.0 MB/s".
    /// </summary>
    static void AppendVerdict(StringBuilder sb, ReportData d)
    {
        bool bad = d.Dropouts > 0 || d.IoErrors > 0;
        // The AvgMbps > 0 check keeps a run with no measured average out of the ratio test.
        bool warn = !bad && (d.PingLost > 0 || (d.AvgMbps > 0 && d.MinMbps < d.AvgMbps * 0.25));
        string level = bad ? "bad" : warn ? "warn" : "good";
        string icon = bad ? "&#10007;" : warn ? "!" : "&#10003;";
        string headline = bad ? "Problems detected"
                         : warn ? "Mostly stable, with reservations"
                         : "Stable";

        var reasons = new List<string>();
        // Reasons are collected in a fixed order: dropouts, I/O errors and lost pings, then either
        // the all-clear line or the throughput dip.
        if (d.Dropouts > 0) reasons.Add(d.Dropouts + (d.Dropouts == 1 ? " transfer dropout" : " transfer dropouts")
                                        + " (longest " + Num(d.WorstDropout, "0.0") + " s)");
        if (d.IoErrors > 0) reasons.Add(d.IoErrors + " I/O " + (d.IoErrors == 1 ? "error" : "errors"));
        if (d.PingLost > 0) reasons.Add(d.PingLost + " lost " + (d.PingLost == 1 ? "ping" : "pings")
                                        + " (" + Num(d.LossPercent, "0.00") + " %)");
        // The all-clear reason is added only at the good level, so it never appears next to a
        // problem.
        if (!bad && !warn) reasons.Add("no dropouts, no I/O errors" + (d.HasPing ? ", no packet loss" : "")
                                        + " over " + Hms(d.Duration));
        // Repeats the ratio test from warn, so the dip reason appears only when that test, and not
        // only ping loss, raised the warning; at the bad level it is not listed.
        if (warn && d.MinMbps < d.AvgMbps * 0.25)
            reasons.Add("throughput dipped to " + Num(d.MinMbps, "0.0") + " MB/s");

        sb.Append("<section class=\"verdict ").Append(level).Append("\">\n")
          .Append("  <span class=\"vicon\">").Append(icon).Append("</span>\n")
          .Append("  <div><strong>").Append(headline).Append("</strong>" )
          .Append("<span class=\"vdetail\">").Append(Esc(string.Join(" &middot; ", reasons)).Replace("&amp;middot;", "&middot;")).Append("</span></div>\n")
          .Append("</section>\n");
    }

    /// <summary>
    /// Tiles appear in a fixed order. The three ping tiles are added only when ping was used, and
    /// the Dropouts and I/O errors tiles get the alarm class when their count is above zero.
    /// </summary>
    static void AppendStats(StringBuilder sb, ReportData d)
    {
        sb.Append("<section class=\"stats\">\n");
        Tile(sb, "Average", Num(d.AvgMbps, "0.0"), "MB/s");
        Tile(sb, "Peak", Num(d.PeakMbps, "0.0"), "MB/s");
        Tile(sb, "Minimum", Num(d.MinMbps, "0.0"), "MB/s");
        Tile(sb, "Transferred", Bytes(d.TotalBytes));
        if (d.HasPing)
        {
            Tile(sb, "Ping average", Num(d.AvgPing, "0.00"), "ms");
            Tile(sb, "Ping max", Num(d.MaxPing, "0.00"), "ms");
            Tile(sb, "Packet loss", Num(d.LossPercent, "0.00"), "%");
        }
        Tile(sb, "Dropouts", d.Dropouts.ToString(), alarm: d.Dropouts > 0);
        Tile(sb, "I/O errors", d.IoErrors.ToString(), alarm: d.IoErrors > 0);
        Tile(sb, "Duration", Hms(d.Duration));
        sb.Append("</section>\n");
    }

    /// <summary>
    /// Label, value and unit are appended without escaping, so callers pass only fixed labels and
    /// already formatted numbers. An empty unit leaves out the unit span.
    /// </summary>
    static void Tile(StringBuilder sb, string label, string value, string unit = "", bool alarm = false)
    {
        sb.Append("  <div class=\"tile\"><div class=\"tlabel\">").Append(label).Append("</div>")
          .Append("<div class=\"tvalue").Append(alarm ? " alarm" : "").Append("\">").Append(value);
        if (unit.Length > 0) sb.Append("<span class=\"tunit\">").Append(unit).Append("</span>");
        sb.Append("</div></div>\n");
    }

    static void AppendEvents(StringBuilder sb, ReportData d)
    {
        // With no events the whole Event log section is left out.
        if (d.Events.Count == 0) return;
        sb.Append("<section class=\"card\">\n  <h2>Event log</h2>\n");
        sb.Append("  <table class=\"grid\">\n    <thead><tr><th style=\"width:9ch\">Time</th><th>Event</th></tr></thead>\n    <tbody>\n");
        foreach (var (time, text) in d.Events)
        {
            // Case-insensitive substring checks decide whether a row is shown in red. Any event
            // text that contains one of these words anywhere, for example "lost", is highlighted.
            bool bad = Has(text, "ERROR") || Has(text, "DROPOUT") || Has(text, "lost") || Has(text, "FAILED");
            sb.Append("      <tr")
              .Append(bad ? " class=\"rbad\"" : "")
              .Append("><td class=\"num\">").Append(time.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
              .Append("</td><td>").Append(Esc(text)).Append("</td></tr>\n");
        }
        sb.Append("    </tbody>\n  </table>\n</section>\n");
    }

    /// <summary>
    /// Ordinal comparison with case ignored, so the match does not depend on the current culture.
    /// </summary>
    static bool Has(string haystack, string needle) => haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

    static void AppendSettings(StringBuilder sb, ReportData d)
    {
        sb.Append("<section class=\"card\">\n  <h2>Test setup</h2>\n  <table class=\"kv\">\n");
        Kv(sb, "Share / drive", d.Share);
        // The ping interval is shown only when ping was used.
        Kv(sb, "Ping host", d.HasPing ? d.PingHost + " every " + d.PingIntervalMs + " ms" : "not used");
        Kv(sb, "Read threads", d.Threads.ToString());
        Kv(sb, "Block size", d.BlockKb + " kB");
        Kv(sb, "Cache", d.Unbuffered ? "bypassed - every read crosses the network" : "Windows cache in use");
        Kv(sb, "Sampling", "4 samples per second");
        // The machine name is read while the report is built, so it names the computer that
        // generates the report.
        Kv(sb, "Computer", Environment.MachineName);
        Kv(sb, "Started", d.Start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        Kv(sb, "Finished", d.End.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.Append("  </table>\n");

        // Adapters are queried live at build time. When none qualify, the adapter sub-table is
        // left out while the setup table above it stays.
        var adapters = GetAdapters();
        if (adapters.Count > 0)
        {
            sb.Append("  <h3>Network adapters in use</h3>\n  <table class=\"grid\">\n");
            sb.Append("    <thead><tr><th>Adapter</th><th>Link speed</th><th>MAC</th><th>IPv4</th></tr></thead>\n    <tbody>\n");
            foreach (var a in adapters)
                sb.Append("      <tr><td>").Append(Esc(a.Name)).Append("</td><td class=\"num\">").Append(Esc(a.Speed))
                  .Append("</td><td class=\"num\">").Append(Esc(a.Mac)).Append("</td><td class=\"num\">").Append(Esc(a.Ip)).Append("</td></tr>\n");
            sb.Append("    </tbody>\n  </table>\n");
        }
        sb.Append("</section>\n");
    }

    /// <summary>
    /// Both key and value are escaped, because values such as the share name and ping host are
    /// arbitrary strings.
    /// </summary>
    static void Kv(StringBuilder sb, string k, string v)
    {
        sb.Append("    <tr><th>").Append(Esc(k)).Append("</th><td>").Append(Esc(v)).Append("</td></tr>\n");
    }

    static void AppendTable(StringBuilder sb, ReportData d, List<Bucket> buckets)
    {
        // The table sits inside a details element, so it starts collapsed. Its row count is the
        // bucket count, not the raw sample count.
        sb.Append("<section class=\"card\">\n  <details>\n    <summary>Data table (").Append(buckets.Count).Append(" intervals)</summary>\n");
        sb.Append("    <table class=\"grid\">\n      <thead><tr><th>Time</th><th>MB/s min</th><th>MB/s avg</th>")
          .Append("<th>MB/s max</th>");
        if (d.HasPing) sb.Append("<th>Ping avg</th><th>Ping max</th><th>Lost</th>");
        sb.Append("</tr></thead>\n      <tbody>\n");
        foreach (var b in buckets)
        {
            sb.Append("        <tr><td class=\"num\">").Append(Hms(b.T)).Append("</td>")
              .Append("<td class=\"num\">").Append(Num(b.Min, "0.0")).Append("</td>")
              .Append("<td class=\"num\">").Append(Num(b.Avg, "0.0")).Append("</td>")
              .Append("<td class=\"num\">").Append(Num(b.Max, "0.0")).Append("</td>");
            // A bucket with no ping readings stores -1 in its ping fields, which is shown as a
            // dash. A Lost count of 0 is also shown as a dash.
            if (d.HasPing)
                sb.Append("<td class=\"num\">").Append(b.PingAvg < 0 ? "&ndash;" : Num(b.PingAvg, "0.00")).Append("</td>")
                  .Append("<td class=\"num\">").Append(b.PingMax < 0 ? "&ndash;" : Num(b.PingMax, "0.00")).Append("</td>")
                  .Append("<td class=\"num\">").Append(b.Lost == 0 ? "&ndash;" : b.Lost.ToString()).Append("</td>");
            sb.Append("</tr>\n");
        }
        sb.Append("      </tbody>\n    </table>\n  </details>\n</section>\n");
    }

    static void AppendFooter(StringBuilder sb, ReportData d)
    {
        // DateTime.Now gives the local time the page was generated, which can differ from the
        // test's End.
        sb.Append("<footer class=\"foot\"><span>LANtester ").Append(Esc(AppVersion)).Append("</span><span>Generated ")
          .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
          .Append("</span><span><a href=\"https://").Append(AppSite).Append("\">")
          .Append(Esc(AppCopyright)).Append("</a></span></footer>\n");
    }

    /// <summary>
    /// Renders one chart card. Series are given as small selector functions so the same drawing
    /// code handles throughput (min/avg/max band) and ping (min/avg/max band).
    /// </summary>
    static void AppendChartCard(StringBuilder sb, string id, string title, string subtitle, string unit,
        List<Bucket> buckets,
        Func<Bucket, double> min, Func<Bucket, double> avg, Func<Bucket, double> max,
        double duration, List<(double Start, double End)>? dropoutBands = null, List<double>? marks = null,
        string fmt = "0.00")
    {
        // The Y scale is the largest max value over the given buckets, rounded up by NiceCeil.
        // With no buckets or an all-zero series it becomes 1. Example: a peak of 37 MB/s gives a
        // scale of 40.
        double yMax = 0;
        foreach (var b in buckets) yMax = Math.Max(yMax, max(b));
        yMax = NiceCeil(yMax);
        // A zero or negative duration is forced to 1, so X never divides by zero and data-dur
        // carries a usable time scale to the script.
        if (duration <= 0) duration = 1;

        sb.Append("<section class=\"card chart\" id=\"card-").Append(id).Append("\">\n");
        sb.Append("  <div class=\"chead\"><h2>").Append(title).Append("</h2><p class=\"sub\">")
          .Append(Esc(subtitle)).Append("</p></div>\n");
        // data-chart is the key into CHARTS, and data-dur and data-unit pass the time scale and
        // unit to the tooltip script.
        sb.Append("  <div class=\"plot\" data-chart=\"").Append(id).Append("\" data-dur=\"").Append(Num(duration, "0.###"))
          .Append("\" data-unit=\"").Append(unit).Append("\">\n");
        // The viewBox is W × H, the user space that every coordinate here and in the script
        // assumes.
        sb.Append("    <svg viewBox=\"0 0 ").Append(Num(W)).Append(' ').Append(Num(H)).Append("\" role=\"img\" aria-label=\"").Append(Esc(title)).Append(" over time\">\n");

        // Gridlines and Y-axis labels
        for (int i = 0; i <= 4; i++)
        {
            // Five gridlines, from i = 0 at the bottom (y 270) to i = 4 at the top (y 14), each
            // labelled with a quarter step of yMax. With yMax 40 the labels read 0, 10, 20, 30 and
            // 40.
            double yy = PadT + PlotH - i / 4.0 * PlotH;
            sb.Append("      <line class=\"grid\" x1=\"").Append(Num(PadL)).Append("\" y1=\"").Append(Num(yy))
              .Append("\" x2=\"").Append(Num(W - PadR)).Append("\" y2=\"").Append(Num(yy)).Append("\"/>\n");
            sb.Append("      <text class=\"tick\" x=\"").Append(Num(PadL - 8)).Append("\" y=\"").Append(Num(yy + 4))
              .Append("\" text-anchor=\"end\">").Append(Axis(yMax * i / 4.0)).Append("</text>\n");
        }
        // X-axis labels
        for (int i = 0; i <= 6; i++)
        {
            // Seven time labels at sixths of the duration. For a 600 s run they read 0:00, 1:40,
            // 3:20 and so on, up to 10:00 at x 984.
            double t = duration * i / 6.0;
            double xx = PadL + i / 6.0 * PlotW;
            sb.Append("      <text class=\"tick\" x=\"").Append(Num(xx)).Append("\" y=\"").Append(Num(H - 10))
              .Append("\" text-anchor=\"middle\">").Append(Hms(t)).Append("</text>\n");
        }

        // Dropout / anomaly bands behind the data
        if (dropoutBands != null)
            foreach (var (start, end) in dropoutBands)
            {
                // Bands are drawn before the series so the data shows on top. A band narrower than
                // 3 user units is widened to 3, so even a very short dropout stays visible.
                double x1 = X(start, duration), x2 = X(end, duration);
                if (x2 - x1 < 3) x2 = x1 + 3;
                sb.Append("      <rect class=\"band\" x=\"").Append(Num(x1)).Append("\" y=\"").Append(Num(PadT))
                  .Append("\" width=\"").Append(Num(x2 - x1)).Append("\" height=\"").Append(Num(PlotH)).Append("\"/>\n");
            }
        if (marks != null)
            foreach (var t in marks)
            {
                // Each mark is a full-height vertical line at the bucket's time, which is the end
                // time of that bucket.
                double xx = X(t, duration);
                sb.Append("      <line class=\"loss\" x1=\"").Append(Num(xx)).Append("\" y1=\"").Append(Num(PadT))
                  .Append("\" x2=\"").Append(Num(xx)).Append("\" y2=\"").Append(Num(PadT + PlotH)).Append("\"/>\n");
            }

        // With fewer than two buckets no area, line or end dot is drawn. The script also skips
        // such charts, so only the axes and labels remain.
        if (buckets.Count > 1)
        {
            // min/max band
            var sbArea = new StringBuilder();
            // The polygon runs left to right along the max values and back right to left along the
            // min values, closing into the min–max band. Example: buckets at x 100 and 200 give
            // the points max@100, max@200, min@200, min@100.
            foreach (var b in buckets) sbArea.Append(Num(X(b.T, duration))).Append(',').Append(Num(Y(max(b), yMax))).Append(' ');
            for (int i = buckets.Count - 1; i >= 0; i--)
                sbArea.Append(Num(X(buckets[i].T, duration))).Append(',').Append(Num(Y(min(buckets[i]), yMax))).Append(' ');
            sb.Append("      <polygon class=\"area\" points=\"").Append(sbArea.ToString().TrimEnd()).Append("\"/>\n");

            // average line
            var sbLine = new StringBuilder();
            foreach (var b in buckets) sbLine.Append(Num(X(b.T, duration))).Append(',').Append(Num(Y(avg(b), yMax))).Append(' ');
            sb.Append("      <polyline class=\"line\" points=\"").Append(sbLine.ToString().TrimEnd()).Append("\"/>\n");

            // emphasise the final point
            var last = buckets[buckets.Count - 1];
            // The last bucket's average gets a dot and a value label, placed 10 units up and to
            // the left of the dot and formatted with fmt.
            double lx = X(last.T, duration), ly = Y(avg(last), yMax);
            sb.Append("      <circle class=\"dot\" cx=\"").Append(Num(lx)).Append("\" cy=\"").Append(Num(ly)).Append("\" r=\"4\"/>\n");
            sb.Append("      <text class=\"endlabel\" x=\"").Append(Num(lx - 10)).Append("\" y=\"").Append(Num(ly - 10))
              .Append("\" text-anchor=\"end\">").Append(Num(avg(last), fmt)).Append(' ').Append(unit).Append("</text>\n");
        }

        // The baseline is drawn last among the static parts so that it sits over the band and area
        // fills.
        sb.Append("      <line class=\"axis\" x1=\"").Append(Num(PadL)).Append("\" y1=\"").Append(Num(PadT + PlotH))
          .Append("\" x2=\"").Append(Num(W - PadR)).Append("\" y2=\"").Append(Num(PadT + PlotH)).Append("\"/>\n");
        // Crosshair drawn by the tooltip script
        sb.Append("      <line class=\"cross\" x1=\"0\" y1=\"").Append(Num(PadT)).Append("\" x2=\"0\" y2=\"").Append(Num(PadT + PlotH))
          .Append("\" style=\"display:none\"/>\n");
        // The hidden .tip div is the tooltip the script moves around. It is positioned inside
        // .plot, which the CSS makes position: relative.
        sb.Append("    </svg>\n    <div class=\"tip\" hidden></div>\n  </div>\n");

        // The extra legend key depends on which overlay was passed. Any non-null dropoutBands
        // gives the dropout key; otherwise a non-empty marks list gives the lost-ping key;
        // otherwise there is none.
        string legend = dropoutBands != null ? "<span class=\"key bad\"></span> transfer dropout (no data for over a second)"
                        : (marks != null && marks.Count > 0 ? "<span class=\"key bad\"></span> lost ping" : "");
        sb.Append("  <p class=\"cfoot\"><span class=\"key ser\"></span> average per interval")
          .Append("<span class=\"key band\"></span> min&ndash;max range");
        if (legend.Length > 0) sb.Append(legend);
        sb.Append("</p>\n</section>\n");
    }

    /// <summary>
    /// Maps seconds to user-space x. The time ratio passes through Compat.Clamp with bounds 0 and
    /// 1. With duration 600, t = 300 gives 58 + 0.5 × 926 = 521.
    /// </summary>
    static double X(double t, double duration) => PadL + Compat.Clamp(t / duration, 0d, 1d) * PlotW;
    /// <summary>
    /// Maps a value to user-space y, with 0 at the bottom of the plot. The ratio is bounded through
    /// Compat.Clamp. With yMax 40, v = 20 gives 14 + 256 − 128 = 142.
    /// </summary>
    static double Y(double v, double yMax) => PadT + PlotH - Compat.Clamp(v / yMax, 0d, 1d) * PlotH;

    // ---- aggregation: bucket samples so thousands of points don't bloat the file

    readonly record struct Bucket(double T, double Min, double Avg, double Max, double PingMin, double PingAvg, double PingMax, int Lost);

    /// <summary>
    /// Groups consecutive samples into runs of per samples, where per = ceil(count / MaxBuckets)
    /// and is at least 1. For example, 2000 samples give per 5 and 400 buckets, while 300 samples
    /// give one bucket per sample. Each bucket carries: the time of its last sample; throughput
    /// min, average and max over all its samples; ping statistics over readings with PingMs &gt;= 0
    /// only, or -1 when there are none; and its count of lost samples.
    /// </summary>
    static List<Bucket> Aggregate(List<Sample> samples)
    {
        var result = new List<Bucket>();
        if (samples.Count == 0) return result;
        int per = Math.Max(1, (int)Math.Ceiling(samples.Count / (double)MaxBuckets));

        for (int i = 0; i < samples.Count; i += per)
        {
            // The last group can be shorter. For example, 2001 samples with per 5 leave a final
            // bucket of one sample, so the average divides by n rather than by per.
            int n = Math.Min(per, samples.Count - i);
            // min starts at double.MaxValue and is replaced by the group's first sample, since
            // every group has at least one. max starts at 0, so it never reports below zero.
            double min = double.MaxValue, max = 0, sum = 0, pMin = double.MaxValue, pMax = 0, pSum = 0;
            int lost = 0, pn = 0;
            for (int k = i; k < i + n; k++)
            {
                var s = samples[k];
                min = Math.Min(min, s.Mbps); max = Math.Max(max, s.Mbps); sum += s.Mbps;
                if (s.Lost) lost++;
                // A negative PingMs counts as no reading and stays out of the ping statistics. pn
                // counts the readings that were used.
                if (s.PingMs >= 0) { pMin = Math.Min(pMin, s.PingMs); pMax = Math.Max(pMax, s.PingMs); pSum += s.PingMs; pn++; }
            }
            result.Add(new Bucket(samples[i + n - 1].T, min, sum / n, max,
                                  pn > 0 ? pMin : -1, pn > 0 ? pSum / pn : -1, pn > 0 ? pMax : -1, lost));
        }
        return result;
    }

    // ---- chart data embedded for the tooltip script

    static string BuildChartJson(ReportData d, List<Bucket> buckets)
    {
        // Writes a JavaScript object literal rather than strict JSON. The keys are unquoted and
        // each array ends with a trailing comma, which array literals ignore. Every entry is
        // [time, min, avg, max], the order the script reads as p[0] to p[3].
        var sb = new StringBuilder("const CHARTS = {");
        sb.Append("thr:[");
        foreach (var b in buckets)
            sb.Append('[').Append(Num(b.T)).Append(',').Append(Num(b.Min)).Append(',').Append(Num(b.Avg)).Append(',').Append(Num(b.Max)).Append("],");
        sb.Append(']');
        if (d.HasPing)
        {
            sb.Append(",png:[");
            // Uses the same PingAvg >= 0 filter as the latency chart. Ping values keep up to three
            // decimals.
            foreach (var b in buckets.Where(b => b.PingAvg >= 0))
                sb.Append('[').Append(Num(b.T)).Append(',').Append(Num(b.PingMin, "0.###")).Append(',').Append(Num(b.PingAvg, "0.###"))
                  .Append(',').Append(Num(b.PingMax, "0.###")).Append("],");
            sb.Append(']');
        }
        sb.Append("};");
        return sb.ToString();
    }

    // ---- network adapter info for the settings table

    readonly record struct Adapter(string Name, string Speed, string Mac, string Ip);

    /// <summary>
    /// Lists adapters that are up, are not loopback or tunnel, and have at least one IPv4 address.
    /// An exception during enumeration ends the scan and returns whatever was collected so far. A
    /// failure reading one adapter's addresses leaves its IP empty, which skips that adapter.
    /// </summary>
    static List<Adapter> GetAdapters()
    {
        var list = new List<Adapter>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                // Speed is in bits per second. 2_500_000_000 gives 2.5 Gb/s, 100_000_000 gives 100
                // Mb/s, and zero or a negative value reads as unknown.
                string speed = n.Speed <= 0 ? "unknown"
                             : n.Speed >= 1_000_000_000 ? Num(n.Speed / 1e9, "0.#") + " Gb/s"
                             : Num(n.Speed / 1e6, "0") + " Mb/s";
                // The MAC bytes become colon-separated upper-case hex pairs.
                string mac = string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                string ip = "";
                try { ip = string.Join(", ", n.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        .Select(a => a.Address.ToString())); } catch { }
                if (ip.Length > 0) list.Add(new Adapter(n.Description, speed, mac, ip));
            }
        }
        catch { }
        return list;
    }

    // ---- small formatting helpers

    internal static string Hms(double seconds)
    {
        // Negative input is clamped to zero. From one hour upward the hours are written as a plain
        // count before mm:ss, so 3725 s gives 1:02:05 and 90000 s gives 25:00:00. Below an hour
        // the format is m:ss, so 125 s gives 2:05.
        var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return seconds >= 3600
            ? ((int)ts.TotalHours).ToString(CultureInfo.InvariantCulture) + ts.ToString(@"\:mm\:ss")
            : ts.ToString(@"m\:ss");
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
    /// gives 1.5 kB and 3221225472 gives 3 GB; anything larger stays in TB.
    /// </summary>
    internal static string Bytes(double bytes)
    {
        string[] units = { "B", "kB", "MB", "GB", "TB" };
        int u = 0;
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        return Num(bytes, "0.##") + " " + units[u];
    }

    /// <summary>
    /// Shows fewer decimals for larger ticks. 120 gives 120, 12.5 gives 12.5, and values below 10
    /// keep up to two decimals, so 0.6 gives 0.6.
    /// </summary>
    internal static string Axis(double v) => v >= 100 ? Num(v, "0") : v >= 10 ? Num(v, "0.#") : Num(v);

    /// <summary>
    /// Candidate leading digits for the Y scale, in ascending order. NiceCeil returns the first one
    /// at or above the value's leading part, times its power of ten.
    /// </summary>
    static readonly double[] NiceSteps = new double[] { 1, 1.2, 1.6, 2, 2.4, 3.2, 4, 6, 8, 10 };
    internal static double NiceCeil(double v)
    {
        // Zero or negative input returns 1, so an empty or all-zero series still gets a usable
        // scale.
        if (v <= 0) return 1;
        // pow is the power of ten at or below v, so f falls between 1 and 10. v = 37 gives pow 10,
        // f 3.7 and a result of 40. v = 0.5 gives pow 0.1, f 5 and a result of 0.6.
        double pow = Math.Pow(10, Math.Floor(Math.Log10(v)));
        double f = v / pow;
        foreach (var n in NiceSteps)
            if (f <= n + 1e-9) return n * pow;
        return 10 * pow;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator. SVG attributes and the script's number
    /// literals need this on any locale.
    /// </summary>
    static string Num(double v, string fmt = "0.##") => v.ToString(fmt, CultureInfo.InvariantCulture);
    /// <summary>
    /// &amp; is replaced first, so the entities produced by the later replacements are not escaped
    /// again. Single quotes are left as they are, so the result suits text and double-quoted
    /// attributes.
    /// </summary>
    static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    // ---- styling and interactivity baked into the file -------------------
    const string Css = @":root {
  color-scheme: light;
  --plane: #f9f9f7;
  --surface: #fcfcfb;
  --ink: #0b0b0b;
  --ink-2: #52514e;
  --muted: #898781;
  --grid: #e1e0d9;
  --axis: #c3c2b7;
  --border: rgba(11,11,11,0.10);
  --series: #2a78d6;
  --good: #0ca30c;
  --warning: #fab219;
  --critical: #d03b3b;
}
@media (prefers-color-scheme: dark) {
  :root {
    color-scheme: dark;
    --plane: #0d0d0d;
    --surface: #1a1a19;
    --ink: #ffffff;
    --ink-2: #c3c2b7;
    --muted: #898781;
    --grid: #2c2c2a;
    --axis: #383835;
    --border: rgba(255,255,255,0.10);
    --series: #3987e5;
  }
}
* { box-sizing: border-box; }
body {
  margin: 0;
  background: var(--plane);
  color: var(--ink);
  font: 14px/1.5 system-ui, -apple-system, ""Segoe UI"", sans-serif;
}
.wrap { max-width: 1120px; margin: 0 auto; padding: 32px 20px 48px; }
h1 { font-size: 24px; font-weight: 600; margin: 0 0 4px; letter-spacing: -0.01em; }
h2 { font-size: 15px; font-weight: 600; margin: 0; }
h3 { font-size: 13px; font-weight: 600; margin: 22px 0 8px; color: var(--ink-2); }
.sub { margin: 0; color: var(--ink-2); font-size: 13px; }
.head { margin-bottom: 20px; }

.verdict {
  display: flex; align-items: flex-start; gap: 12px;
  padding: 14px 16px; margin-bottom: 20px;
  background: var(--surface); border: 1px solid var(--border); border-radius: 10px;
  border-left: 4px solid var(--muted);
}
.verdict.good { border-left-color: var(--good); }
.verdict.warn { border-left-color: var(--warning); }
.verdict.bad  { border-left-color: var(--critical); }
.vicon {
  flex: none; width: 22px; height: 22px; border-radius: 50%;
  display: grid; place-items: center; font-size: 13px; font-weight: 700; color: #fff;
  background: var(--muted);
}
.verdict.good .vicon { background: var(--good); }
.verdict.warn .vicon { background: var(--warning); color: #3a2a00; }
.verdict.bad  .vicon { background: var(--critical); }
.vdetail { display: block; color: var(--ink-2); font-size: 13px; margin-top: 2px; }

.stats {
  display: grid; gap: 10px; margin-bottom: 20px;
  grid-template-columns: repeat(auto-fit, minmax(132px, 1fr));
}
.tile {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 12px 14px;
}
.tlabel { color: var(--muted); font-size: 11px; text-transform: uppercase; letter-spacing: 0.04em; }
.tvalue { font-size: 22px; font-weight: 600; margin-top: 2px; white-space: nowrap; }
.tvalue.alarm { color: var(--critical); }
.tunit { font-size: 12px; font-weight: 400; color: var(--muted); margin-left: 4px; }

.card {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 16px 18px; margin-bottom: 16px;
}
.chead { margin-bottom: 6px; }
.plot { position: relative; }
.plot svg { display: block; width: 100%; height: auto; overflow: visible; }
.grid { stroke: var(--grid); stroke-width: 1; vector-effect: non-scaling-stroke; }
.axis { stroke: var(--axis); stroke-width: 1; vector-effect: non-scaling-stroke; }
.tick { fill: var(--muted); font-size: 11px; font-variant-numeric: tabular-nums;
        font-family: system-ui, -apple-system, ""Segoe UI"", sans-serif; }
.area { fill: var(--series); fill-opacity: 0.10; }
.line { fill: none; stroke: var(--series); stroke-width: 2; stroke-linejoin: round;
        stroke-linecap: round; vector-effect: non-scaling-stroke; }
.dot { fill: var(--series); stroke: var(--surface); stroke-width: 2; }
.endlabel { fill: var(--ink); font-size: 12px; font-weight: 600;
            font-family: system-ui, -apple-system, ""Segoe UI"", sans-serif; }
.band { fill: var(--critical); fill-opacity: 0.16; }
.loss { stroke: var(--critical); stroke-width: 1.5; stroke-opacity: 0.55; vector-effect: non-scaling-stroke; }
.cross { stroke: var(--axis); stroke-width: 1; vector-effect: non-scaling-stroke; }

.cfoot { margin: 10px 0 0; color: var(--ink-2); font-size: 12px; }
.key { display: inline-block; width: 10px; height: 10px; border-radius: 2px;
       margin: 0 6px 0 16px; vertical-align: -1px; }
.cfoot .key:first-child { margin-left: 0; }
.key.ser { background: var(--series); }
.key.band { background: var(--series); opacity: 0.25; }
.key.bad { background: var(--critical); opacity: 0.55; }

.tip {
  position: absolute; pointer-events: none; z-index: 2;
  background: var(--surface); border: 1px solid var(--border); border-radius: 8px;
  padding: 8px 10px; font-size: 12px; line-height: 1.45; white-space: nowrap;
  box-shadow: 0 6px 20px rgba(0,0,0,0.12); transform: translate(-50%, -100%);
}
.tip b { font-weight: 600; }
.tip .tt { color: var(--muted); }

table { border-collapse: collapse; width: 100%; font-size: 13px; }
.grid th, .grid td { text-align: left; padding: 6px 10px; border-bottom: 1px solid var(--grid); }
.grid thead th { color: var(--muted); font-weight: 600; font-size: 11px;
                 text-transform: uppercase; letter-spacing: 0.04em; }
.grid tbody tr:last-child td { border-bottom: none; }
.num { font-variant-numeric: tabular-nums; }
.rbad td { color: var(--critical); }
.kv th { text-align: left; padding: 6px 16px 6px 0; color: var(--muted); font-weight: 400; width: 190px; }
.kv td { padding: 6px 0; }
details summary { cursor: pointer; color: var(--ink-2); font-weight: 600; margin-bottom: 10px; }
details[open] summary { margin-bottom: 14px; }

.foot {
  display: flex; flex-wrap: wrap; gap: 6px 24px; justify-content: space-between;
  color: var(--muted); font-size: 12px; padding-top: 8px;
}
.foot a { color: var(--ink-2); text-decoration: none; border-bottom: 1px solid var(--border); }
.foot a:hover { color: var(--ink); border-bottom-color: currentColor; }
@media print {
  body { background: #fff; }
  .card, .tile, .verdict { break-inside: avoid; }
  details { display: block; }
}";

    /// <summary>
    /// For each .plot with at least two points, the script scales the pointer's x to the 1000-wide
    /// user space and converts it to seconds using padL, plotW and data-dur. It then finds the
    /// nearest point by a linear scan, moves the crosshair there and fills the tooltip with the
    /// time, the average and the min–max range. time() rounds to whole seconds and otherwise
    /// formats like Hms. The tooltip's left edge is kept within 10 px of the plot edges.
    /// </summary>
    const string Script = @"document.querySelectorAll('.plot').forEach(function (plot) {
  var data = CHARTS[plot.dataset.chart];
  if (!data || data.length < 2) return;

  var svg = plot.querySelector('svg');
  var tip = plot.querySelector('.tip');
  var cross = plot.querySelector('.cross');
  var unit = plot.dataset.unit;
  var dur = parseFloat(plot.dataset.dur) || 1;
  var padL = 58, plotW = 926;

  function fmt(v) { return v >= 100 ? v.toFixed(0) : v >= 10 ? v.toFixed(1) : v.toFixed(2); }

  function time(s) {
    s = Math.max(0, Math.round(s));
    var h = Math.floor(s / 3600), m = Math.floor((s % 3600) / 60), x = s % 60;
    var mm = h ? String(m).padStart(2, '0') : String(m);
    return (h ? h + ':' : '') + mm + ':' + String(x).padStart(2, '0');
  }

  plot.addEventListener('pointermove', function (e) {
    var box = svg.getBoundingClientRect();
    var ux = (e.clientX - box.left) / box.width * 1000;
    var t = (ux - padL) / plotW * dur;

    var best = 0, bestD = Infinity;
    for (var i = 0; i < data.length; i++) {
      var d = Math.abs(data[i][0] - t);
      if (d < bestD) { bestD = d; best = i; }
    }

    var p = data[best];
    var px = padL + Math.min(1, Math.max(0, p[0] / dur)) * plotW;
    cross.setAttribute('x1', px);
    cross.setAttribute('x2', px);
    cross.style.display = '';

    tip.innerHTML = '<span class=""tt"">' + time(p[0]) + '</span><br><b>' + fmt(p[2]) + ' ' + unit +
                    '</b> avg<br><span class=""tt"">' + fmt(p[1]) + ' &ndash; ' + fmt(p[3]) + ' ' + unit + '</span>';
    tip.hidden = false;
    tip.style.left = Math.min(box.width - 10, Math.max(10, px / 1000 * box.width)) + 'px';
    tip.style.top = (e.clientY - box.top - 14) + 'px';
  });

  plot.addEventListener('pointerleave', function () {
    tip.hidden = true;
    cross.style.display = 'none';
  });
});";
}
