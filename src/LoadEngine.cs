using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace LanTester;

/// <summary>
/// The read stress test: several threads read the files of a share, drive or folder in a loop,
/// block by block, until Stop.
/// </summary>
sealed class LoadEngine
{
    /// <summary>FILE_FLAG_NO_BUFFERING: every read goes to the file server instead of the cache.</summary>
    const FileOptions NoBuffering = (FileOptions)0x20000000;
    /// <summary>Pause after a failed read or open before the file is opened again.</summary>
    const int RetryDelayMs = 500;

    readonly List<Thread> _threads = new List<Thread>();
    volatile bool _stop;
    long _totalBytes;
    int _errors;

    public bool Running { get; private set; }
    public int FileCount { get; private set; }
    public long TotalBytes => Interlocked.Read(ref _totalBytes);
    public int Errors => Volatile.Read(ref _errors);
    public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();
    /// <summary>Shared time base; log lines carry its time.</summary>
    public Stopwatch Clock { get; set; } = new Stopwatch();

    public void Start(string path, int threads, int chunkBytes, bool unbuffered)
    {
        Stop();
        FileInfo[] files;
        try
        {
            files = new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Where(f => f.Length > 0).ToArray();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is System.Security.SecurityException)
        {
            throw new InvalidOperationException("Cannot read " + path + ": " + ex.Message, ex);
        }
        if (files.Length == 0)
            throw new InvalidOperationException(path + " holds no file with data to read. Copy at least one large file there.");

        FileCount = files.Length;
        Interlocked.Exchange(ref _totalBytes, 0);
        Interlocked.Exchange(ref _errors, 0);
        _stop = false;
        for (int i = 0; i < threads; i++)
        {
            // Threads take the files in turn; threads sharing a file start at evenly spaced,
            // block-aligned offsets so they don't read the same bytes.
            FileInfo file = files[i % files.Length];
            int sharing = (threads - 1 - i % files.Length) / files.Length + 1;
            long blocks = file.Length / chunkBytes;
            long offset = blocks * (i / files.Length) / sharing * chunkBytes;
            var thread = new Thread(() => ReadLoop(file.FullName, offset, chunkBytes, unbuffered))
            {
                IsBackground = true,
                Name = "LoadEngine reader " + i
            };
            _threads.Add(thread);
        }
        Running = true;
        foreach (var t in _threads) t.Start();
    }

    public void Stop()
    {
        _stop = true;
        foreach (var t in _threads) t.Join(2000);
        _threads.Clear();
        Running = false;
    }

    void ReadLoop(string file, long offset, int chunkBytes, bool unbuffered)
    {
        var buffer = new byte[chunkBytes];
        while (!_stop)
        {
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1,
                           unbuffered ? NoBuffering : FileOptions.None))
                {
                    stream.Position = offset;
                    while (!_stop)
                    {
                        int n = stream.Read(buffer, 0, chunkBytes);
                        if (n <= 0)
                        {
                            // End of the file: wrap to its start.
                            stream.Position = offset = 0;
                            continue;
                        }
                        offset += n;
                        Interlocked.Add(ref _totalBytes, n);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_stop) break;
                Interlocked.Increment(ref _errors);
                Log.Enqueue(FormattableString.Invariant($"[{Clock.Elapsed.TotalSeconds:0.0} s] ERROR reading {file}: {ex.Message}"));
                Thread.Sleep(RetryDelayMs);
            }
        }
    }

    /// <summary>Bytes in steps of 1024 (B, kB, MB, GB, TB), e.g. 1536 gives "1.5 kB".</summary>
    public static string FormatBytes(long bytes) => ReportBuilder.Bytes(bytes);
}
