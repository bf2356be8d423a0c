using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;

namespace LanTester;

/// <summary>One echo: Clock time (s) when it was sent, round trip (ms), and whether no reply came.</summary>
readonly record struct PingSample(double T, double Ms, bool Lost);

/// <summary>Pings the file server on a background thread while the test runs.</summary>
sealed class PingMonitor
{
    readonly AutoResetEvent _wake = new AutoResetEvent(false);
    Thread _thread;
    volatile bool _stop;
    int _sent, _lost;

    public int Sent => Volatile.Read(ref _sent);
    public int Lost => Volatile.Read(ref _lost);
    public double LossPercent
    {
        get
        {
            int sent = Sent;
            return sent > 0 ? Lost * 100.0 / sent : 0;
        }
    }
    public ConcurrentQueue<PingSample> Samples { get; } = new ConcurrentQueue<PingSample>();
    public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();
    /// <summary>Shared time base; sample times are its seconds.</summary>
    public Stopwatch Clock { get; set; } = new Stopwatch();

    /// <summary>Starts pinging and returns at once.</summary>
    public void Start(string host, int intervalMs, int timeoutMs, int size)
    {
        Stop();
        Interlocked.Exchange(ref _sent, 0);
        Interlocked.Exchange(ref _lost, 0);
        while (Samples.TryDequeue(out _)) { }
        while (Log.TryDequeue(out _)) { }
        _stop = false;
        _wake.Reset();
        _thread = new Thread(() => Loop(host, intervalMs, timeoutMs, size)) { IsBackground = true, Name = "PingMonitor" };
        _thread.Start();
    }

    public void Stop()
    {
        _stop = true;
        _wake.Set();
        _thread?.Join(2000);
        _thread = null;
    }

    void Loop(string host, int intervalMs, int timeoutMs, int size)
    {
        var payload = new byte[size];
        int lostInRow = 0;
        using (var ping = new Ping())
        {
            while (!_stop)
            {
                double t = Clock.Elapsed.TotalSeconds;
                var watch = Stopwatch.StartNew();
                string reason = null;
                try
                {
                    PingReply reply = ping.Send(host, timeoutMs, payload);
                    if (reply.Status != IPStatus.Success) reason = reply.Status.ToString();
                }
                catch (Exception ex)
                {
                    // .NET wraps a name that doesn't resolve in a PingException, Mono throws a
                    // SocketException: both are a lost ping.
                    reason = (ex.InnerException ?? ex).Message;
                }
                double ms = watch.Elapsed.TotalMilliseconds;
                if (_stop) break;

                Interlocked.Increment(ref _sent);
                if (reason == null)
                {
                    Samples.Enqueue(new PingSample(t, ms, false));
                    if (lostInRow > 0) Log.Enqueue("Ping to " + host + " answers again after " + lostInRow + " lost ping(s).");
                    lostInRow = 0;
                }
                else
                {
                    Interlocked.Increment(ref _lost);
                    Samples.Enqueue(new PingSample(t, ms, true));
                    if (lostInRow++ == 0) Log.Enqueue("Ping to " + host + " lost: " + reason);
                }

                int wait = intervalMs - (int)watch.ElapsedMilliseconds;
                if (wait > 0) _wake.WaitOne(wait);
            }
        }
    }

    /// <summary>The server of a UNC path: \\server\share\dir gives "server", a bare \\ gives "".</summary>
    public static string HostFromUnc(string unc)
    {
        string rest = unc.StartsWith(@"\\") ? unc.Substring(2) : unc;
        int end = rest.IndexOfAny(new[] { '\\', '/' });
        return end < 0 ? rest : rest.Substring(0, end);
    }
}
