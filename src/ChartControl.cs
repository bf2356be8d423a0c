/*
 * Draws a single time series as a line chart over the last WindowSeconds seconds ending at Now,
 * with a header, gridlines, time labels and red vertical marks. Callers append points and marks in
 * time order, and each append trims whatever slid out of the window while keeping one point before
 * the edge. OnPaint takes the value scale from AxisTop, maps times and values into the padded plot
 * rectangle, and splits the line wherever a value is NaN. Now is set by the caller. AddPoint and
 * AddMark don't repaint; only Reset invalidates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace LanTester;

/// <summary>A live line chart of one time series over a sliding time window.</summary>
sealed class ChartControl : Control
{
    /// <summary>
    /// Margins around the plot area: the left one holds the value labels, the top one the header,
    /// and the bottom one the time labels.
    /// </summary>
    const int PadL = 52, PadR = 14, PadT = 30, PadB = 22;

    /// <summary>
    /// Kept in the order added; Trim and the drawing both assume ascending times.
    /// </summary>
    readonly List<(double T, double V)> _points = new List<(double T, double V)>();
    readonly List<double> _marks = new List<double>();

    public string Title { get; set; } = "";
    public string Unit { get; set; } = "";
    public Color LineColor { get; set; } = Color.SteelBlue;
    /// <summary>The value axis never tops out below this.</summary>
    public double MinTop { get; set; } = 1;
    public bool FillArea { get; set; } = true;
    public string ValueFormat { get; set; } = "0.00";
    public double WindowSeconds { get; set; } = 120;
    /// <summary>Right edge of the time axis, in seconds of the run.</summary>
    public double Now { get; set; }
    /// <summary>Text shown after the current value.</summary>
    public string Extra { get; set; } = "";

    public ChartControl()
    {
        // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw repaints
        // the whole control whenever its size changes.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
    }

    /// <summary>Adds a point; NaN leaves a gap in the line.</summary>
    public void AddPoint(double t, double v)
    {
        _points.Add((t, v));
        // Trims against the later of Now and t, so a point ahead of Now still moves the window
        // forward.
        Trim(Math.Max(Now, t));
    }

    /// <summary>A red vertical mark at t.</summary>
    public void AddMark(double t)
    {
        _marks.Add(t);
        Trim(Math.Max(Now, t));
    }

    public void Reset()
    {
        _points.Clear();
        _marks.Clear();
        Extra = "";
        Invalidate();
    }

    /// <summary>Drops what left the window; one point before it stays so the line reaches the edge.</summary>
    void Trim(double right)
    {
        double left = right - WindowSeconds;
        // Example: window 120, right 200, left 80, points at 70, 75 and 90. The loop stops at p =
        // 1 because 90 is not before 80, so only 70 is removed and 75 stays to draw the line into
        // the left edge.
        int p = 0;
        while (p + 1 < _points.Count && _points[p + 1].T < left) p++;
        _points.RemoveRange(0, p);
        // Marks have no line to continue, so every mark before the left edge is removed.
        int m = 0;
        while (m < _marks.Count && _marks[m] < left) m++;
        _marks.RemoveRange(0, m);
    }

    /// <summary>Top of the value axis: MinTop or the largest visible value, rounded up to a round step.</summary>
    internal double AxisTop()
    {
        double top = MinTop;
        foreach (var (t, v) in _points)
            if (t >= Now - WindowSeconds && t <= Now && v > top) top = v;
        return ReportBuilder.NiceCeil(top);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var plot = new Rectangle(PadL, PadT, Width - PadL - PadR, Height - PadT - PadB);
        using (var border = new Pen(Color.FromArgb(0xDC, 0xDF, 0xE4)))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // The border is drawn before this check, so even a tiny control shows its frame.
        if (plot.Width < 10 || plot.Height < 10) return;

        using var titleFont = new Font(Font.FontFamily, 9.5F, FontStyle.Bold);
        using var valueFont = new Font(Font.FontFamily, 9.5F);
        using var tickFont = new Font(Font.FontFamily, 7.5F);
        using var ink = new SolidBrush(Color.FromArgb(0x1E, 0x22, 0x28));
        using var muted = new SolidBrush(Color.FromArgb(0x78, 0x7E, 0x88));
        using var gridPen = new Pen(Color.FromArgb(0xEA, 0xEC, 0xEF));

        // Header: title, latest value, extra text.
        g.DrawString(Title, titleFont, ink, 8, 7);
        string value = "-";
        // Shows "-" when there are no points or the newest point is a gap.
        if (_points.Count > 0 && !double.IsNaN(_points[_points.Count - 1].V))
            value = _points[_points.Count - 1].V.ToString(ValueFormat, CultureInfo.InvariantCulture) + " " + Unit;
        if (Extra.Length > 0) value += "  " + Extra;
        float titleWidth = g.MeasureString(Title, titleFont).Width;
        g.DrawString(value, valueFont, ink, 8 + titleWidth + 12, 7);

        // Value axis with gridlines at 0, 1/4, 1/2, 3/4 and the top.
        double top = AxisTop();
        for (int i = 0; i <= 4; i++)
        {
            // i runs from 0 to 4, so y steps from the bottom edge to the top in quarters.
            float y = plot.Bottom - i / 4f * plot.Height;
            g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
            string label = ReportBuilder.Axis(top * i / 4.0);
            SizeF size = g.MeasureString(label, tickFont);
            g.DrawString(label, tickFont, muted, plot.Left - 4 - size.Width, y - size.Height / 2);
        }

        // Time axis over [Now - WindowSeconds, Now].
        double left = Now - WindowSeconds;
        for (int i = 0; i <= 6; i++)
        {
            double t = left + WindowSeconds * i / 6.0;
            // Ticks that fall before the run started have a negative time and get no label.
            if (t < 0) continue;
            float x = plot.Left + i / 6f * plot.Width;
            string label = ReportBuilder.Hms(t);
            SizeF size = g.MeasureString(label, tickFont);
            // The label is centred on its tick but clamped so it stays inside the control.
            g.DrawString(label, tickFont, muted, (float)Compat.Clamp(x - size.Width / 2, 0, Width - size.Width), plot.Bottom + 4);
        }

        // The point kept left of the window maps to an x left of the plot; the clip set below
        // hides that part.
        float X(double t) => plot.Left + (float)((t - left) / WindowSeconds * plot.Width);
        // Values are clamped to 0..top, so a value above the axis is drawn at the top edge.
        float Y(double v) => plot.Bottom - (float)(Compat.Clamp(v / top, 0, 1) * plot.Height);

        g.SetClip(plot);
        // The line, broken into runs at NaN points.
        var run = new List<PointF>();
        using (var linePen = new Pen(LineColor, 2f) { LineJoin = LineJoin.Round })
        using (var fill = new SolidBrush(Color.FromArgb(40, LineColor)))
        {
            void Flush()
            {
                if (run.Count > 1)
                {
                    if (FillArea)
                    {
                        // The fill polygon closes the run down to the plot bottom at its last x
                        // and then its first x.
                        var area = new List<PointF>(run) { new PointF(run[run.Count - 1].X, plot.Bottom), new PointF(run[0].X, plot.Bottom) };
                        g.FillPolygon(fill, area.ToArray());
                    }
                    g.DrawLines(linePen, run.ToArray());
                }
                else if (run.Count == 1)
                {
                    // DrawLines needs at least two points, so a lone point between gaps is drawn
                    // as a tiny circle.
                    g.DrawEllipse(linePen, run[0].X - 1, run[0].Y - 1, 2, 2);
                }
                run.Clear();
            }
            foreach (var (t, v) in _points)
            {
                // A NaN ends the current run, and the next value starts a new one.
                if (double.IsNaN(v)) Flush();
                else run.Add(new PointF(X(t), Y(v)));
            }
            // Draws the run still open after the last point.
            Flush();
        }

        // Marks are drawn after the line so they lie on top of it.
        using (var markPen = new Pen(Color.FromArgb(170, 0xE7, 0x4C, 0x3C), 1.5f))
            foreach (double t in _marks)
                g.DrawLine(markPen, X(t), plot.Top, X(t), plot.Bottom);
        g.ResetClip();
    }
}
