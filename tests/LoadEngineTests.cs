/*
 * Runs LoadEngine against a temporary folder that is created and deleted for each test. One test
 * reads real files until Stop; the other checks the messages Start throws for a missing folder and
 * for a folder holding only empty files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LanTester.Tests;

public class LoadEngineTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "lantester-" + Guid.NewGuid().ToString("N"));

    public LoadEngineTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ReadsTheFilesOfAFolderUntilStopped()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        File.WriteAllBytes(Path.Combine(_folder, "a.bin"), new byte[300 * 1024]);
        File.WriteAllBytes(Path.Combine(_folder, "sub", "b.bin"), new byte[200 * 1024]);
        // The empty file is skipped, so FileCount is 2 and one pass over both files is 500 kB.
        File.WriteAllBytes(Path.Combine(_folder, "empty.bin"), new byte[0]);
        var engine = new LoadEngine { Clock = Stopwatch.StartNew() };

        // Three threads on two files means one file is read by two threads starting at different
        // offsets.
        engine.Start(_folder, 3, 64 * 1024, false);
        var wait = Stopwatch.StartNew();
        while (engine.TotalBytes < 2 * 500 * 1024 && wait.ElapsedMilliseconds < 10000) Thread.Sleep(20);
        engine.Stop();

        Assert.Equal(2, engine.FileCount);
        Assert.True(engine.TotalBytes >= 2 * 500 * 1024, "read " + engine.TotalBytes + " bytes");
        Assert.Equal(0, engine.Errors);
        Assert.False(engine.Running);
        long afterStop = engine.TotalBytes;
        Thread.Sleep(100);
        // No bytes may be counted after Stop returns.
        Assert.Equal(afterStop, engine.TotalBytes);
    }

    [Fact]
    public void StartFailsWithTheReason()
    {
        var engine = new LoadEngine();
        string missing = Path.Combine(_folder, "missing");
        File.WriteAllBytes(Path.Combine(_folder, "empty.bin"), new byte[0]);

        var noFolder = Assert.Throws<InvalidOperationException>(() => engine.Start(missing, 2, 65536, false));
        var noData = Assert.Throws<InvalidOperationException>(() => engine.Start(_folder, 2, 65536, false));

        Assert.Contains("Cannot read " + missing, noFolder.Message);
        Assert.Contains("holds no file with data", noData.Message);
        Assert.False(engine.Running);
    }
}
