/*
 * Drives MainForm through its private fields, found by reflection. The tests check the layout, how
 * the ping host follows the path, a short local read-and-ping run, cleanup after a failed start,
 * and the elapsed-time format. Some tests set WINNET_* environment variables before creating the
 * form, and their expected results rely on them. Tests that wait for timers or background results
 * pump the message loop with PumpUntil.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LanTester.Tests;

[Collection("WinForms")]
public class MainFormTests
{
    /// <summary>
    /// Reads a private instance field by name, so the names used below must match MainForm's fields
    /// exactly.
    /// </summary>
    static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    /// <summary>
    /// Flattens the control tree depth-first, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Calls Application.DoEvents so timers and posted UI updates run on this thread, until done is
    /// true or ms milliseconds pass. It doesn't fail on a time-out; the asserts after it do.
    /// </summary>
    static void PumpUntil(Func<bool> done, int ms)
    {
        var wait = Stopwatch.StartNew();
        while (!done() && wait.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
    }

    [Fact]
    public void OpensWithChartsLogAndFooter()
    {
        using var form = new MainForm();
        var texts = All(form).Select(c => c.Text).ToList();

        Assert.Equal(2, All(form).OfType<ChartControl>().Count());
        Assert.Equal(10, Field<Dictionary<string, Label>>(form, "_stats").Count);
        Assert.Equal(2, Field<ListBox>(form, "_log").Items.Count);
        Assert.Contains("v.1.0.0", texts);
        Assert.Contains("(C) vendor.example", texts);
        Assert.Contains("Start test", texts);
    }

    [Fact]
    public void PingHostFollowsThePathAndTheChartWindowFollowsTheSpinner()
    {
        // The test expects Y: to stand for \\fileserver\media once this variable is set, as the
        // second path check shows.
        Environment.SetEnvironmentVariable("WINNET_DRIVES", @"Y:=\\fileserver\media");
        using var form = new MainForm();
        var path = Field<TextBox>(form, "_txtPath");
        var host = Field<TextBox>(form, "_txtPingHost");

        path.Text = @"\\localhost\share\dir";
        Assert.Equal("localhost", host.Text);
        path.Text = @"Y:\";
        Assert.Equal("fileserver", host.Text);
        path.Text = @"C:\data";
        // A local path has no server, so the host box is cleared.
        Assert.Equal("", host.Text);

        Field<NumericUpDown>(form, "_numWindow").Value = 300;
        Assert.All(All(form).OfType<ChartControl>(), c => Assert.Equal(300, c.WindowSeconds));

        // PerformClick only clicks a button that can be selected, which needs the form to be
        // shown.
        form.Show();
        Field<Button>(form, "_btnClear").PerformClick();
        Assert.Empty(Field<ListBox>(form, "_log").Items);
    }

    [Fact]
    public void StartReadsAndPingsUntilStop()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lantester-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[2 * 1024 * 1024]);
        try
        {
            using var form = new MainForm();
            form.Show();
            Field<TextBox>(form, "_txtPath").Text = folder;
            // Pings the local machine so the ping side works without a network.
            Field<TextBox>(form, "_txtPingHost").Text = "127.0.0.1";
            Field<CheckBox>(form, "_chkUnbuffered").Checked = false;
            var stop = Field<Button>(form, "_btnStop");
            var stats = Field<Dictionary<string, Label>>(form, "_stats");

            Field<Button>(form, "_btnStart").PerformClick();
            // Stop becoming enabled marks a started run; the test then waits until the packet-loss
            // statistic shows a value.
            PumpUntil(() => stop.Enabled, 10000);
            PumpUntil(() => stats["Packet loss"].Text != "-", 5000);
            stop.PerformClick();

            var log = Field<ListBox>(form, "_log").Items.Cast<string>().ToList();
            Assert.StartsWith("Stopped.", Field<Label>(form, "_lblStatus").Text);
            // After Stop, the result summary is the first log line.
            Assert.Contains("RESULT: ", log[0]);
            Assert.Contains(log, line => line.EndsWith("TEST STARTED: " + folder));
            Assert.NotEqual("0 B", stats["Transferred"].Text);
            // Pings to the loopback address are expected to lose nothing.
            Assert.StartsWith("0.00 %", stats["Packet loss"].Text);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AStartThatFailsAfterSignInDisconnectsTheShare()
    {
        // A random host name so that no real share collides with it.
        string host = "lantester-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        // An empty folder at /host/empty; the test points the form at \\host\empty.
        Directory.CreateDirectory("/" + host + "/empty");
        Environment.SetEnvironmentVariable("WINNET_USER", "tester");
        Environment.SetEnvironmentVariable("WINNET_PASSWORD", "secret");
        // Closes the "start failed" message box.
        var closeDialogs = new Timer { Interval = 200 };
        closeDialogs.Tick += (s, e) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList()) dialog.Close();
        };
        try
        {
            using var form = new MainForm();
            form.Show();
            Field<TextBox>(form, "_txtPath").Text = @"\\" + host + @"\empty";
            Field<TextBox>(form, "_txtUser").Text = "tester";
            Field<TextBox>(form, "_txtPass").Text = "secret";
            closeDialogs.Start();

            Field<Button>(form, "_btnStart").PerformClick();
            // The Start button becoming enabled again marks the end of the failed attempt.
            PumpUntil(() => Field<Button>(form, "_btnStart").Enabled, 10000);

            Assert.Equal("Start failed.", Field<Label>(form, "_lblStatus").Text);
            // A null _connectedShare shows that the share signed in to was disconnected again.
            Assert.Null(Field<string>(form, "_connectedShare"));
        }
        finally
        {
            closeDialogs.Dispose();
            Directory.Delete("/" + host, true);
        }
    }

    [Fact]
    public void ElapsedKeepsCountingPastADay()
    {
        using var form = new MainForm();
        // UpdateStats is private, so it is called through reflection with 90061 seconds and 0.0 as
        // its second argument.
        typeof(MainForm).GetMethod("UpdateStats", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(form, new object[] { 90061.0, 0.0 });
        // 90061 s is 25 h 1 min 1 s, so the hours run past 24 instead of wrapping into a day
        // count.
        Assert.Equal("25:01:01", Field<Dictionary<string, Label>>(form, "_stats")["Elapsed"].Text);
    }
}
