/*
 * Traces AxisTop as points arrive: MinTop is the floor, a spike raises the axis, and the axis
 * falls back once the spike is older than the window.
 */
using Xunit;

namespace LanTester.Tests;

[Collection("WinForms")]
public class ChartControlTests
{
    [Fact]
    public void ValueAxisCoversMinTopAndTheVisiblePointsOnly()
    {
        using var chart = new ChartControl { MinTop = 10, WindowSeconds = 30 };
        chart.Now = 1;
        chart.AddPoint(1, 3);
        Assert.Equal(10, chart.AxisTop());

        chart.Now = 2;
        chart.AddPoint(2, 87);
        Assert.Equal(100, chart.AxisTop());

        // The spike leaves the window; the axis falls back to MinTop.
        chart.Now = 40;
        chart.AddPoint(40, double.NaN);
        chart.AddPoint(40, 5);
        Assert.Equal(10, chart.AxisTop());

        chart.Now = 41;
        chart.AddPoint(41, 27);
        // 27 is rounded up to the next round step, 32.
        Assert.Equal(32, chart.AxisTop());
    }
}
