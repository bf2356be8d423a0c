/*
 * Runs a network read stress test from a single Windows Forms window. StartTest signs in and
 * starts the read engine on a worker thread. OnStarted then runs on the UI thread and starts the
 * ping monitor and a 250 ms timer. Each OnTick turns the engine's byte counter into a throughput
 * figure, drains queued ping samples and log messages, and detects stretches with no data; it
 * feeds the charts, the statistics and a row list. StopTest and Shutdown stop the timer, engine
 * and ping and end any share sign-in, and ExportReport copies the collected rows, events and
 * totals into an HTML report. One Stopwatch is shared by the engine, the ping monitor and the
 * charts, so all their times are seconds since the same start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanTester
{
    /// <summary>
    /// Main window: controls top, user name and password, ping target, SMB stress test, charts, log.
    /// </summary>
    public sealed class MainForm : Form
    {
        // --- engines ---
        private readonly LoadEngine _engine = new LoadEngine();
        private readonly PingMonitor _ping = new PingMonitor();
        /// <summary>
        /// Restarted at each test start and handed to the engine and the ping monitor, so every
        /// timestamp in samples, charts, rows and dropout ranges is seconds on this one clock.
        /// </summary>
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// A Forms timer ticks on the UI thread, so OnTick may touch controls directly. Its spacing
        /// can vary, which is why OnTick measures the interval from the clock instead of assuming
        /// 0.25 s.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;

        // --- controls ---
        private readonly TextBox _txtPath = new TextBox { Text = @"\\" };
        private readonly TextBox _txtUser = new TextBox();
        private readonly TextBox _txtPass = new TextBox { UseSystemPasswordChar = true };
        /// <summary>
        /// Filled automatically from the path until the user types here by hand; see the two
        /// TextChanged handlers in the constructor.
        /// </summary>
        private readonly TextBox _txtPingHost = new TextBox();
        private readonly NumericUpDown _numThreads = new NumericUpDown
        {
            Minimum = 1, Maximum = 64, Value = 4
        };
        /// <summary>
        /// Block size in kB. StartTest multiplies it by 1024, so the default 1024 becomes a chunk
        /// size of 1,048,576 bytes passed to the engine.
        /// </summary>
        private readonly NumericUpDown _numChunk = new NumericUpDown
        {
            Minimum = 64, Maximum = 16384, Increment = 64, Value = 1024
        };
        private readonly NumericUpDown _numPingInterval = new NumericUpDown
        {
            Minimum = 50, Maximum = 10000, Increment = 50, Value = 200
        };
        private readonly NumericUpDown _numWindow = new NumericUpDown
        {
            Minimum = 30, Maximum = 3600, Increment = 30, Value = 120
        };
        private readonly CheckBox _chkUnbuffered = new CheckBox
        {
            Text = "Bypass cache (real network traffic)", Checked = true
        };
        private readonly Button _btnBrowse = new Button { Text = "Browse..." };
        private readonly Button _btnStart = new Button { Text = "Start test" };
        private readonly Button _btnStop = new Button { Text = "Stop", Enabled = false };
        private readonly Button _btnExport = new Button { Text = "Save report..." };
        private readonly Button _btnClear = new Button { Text = "Clear" };
        private readonly Label _lblStatus = new Label { Text = "Ready." };

        private readonly ChartControl _chartThroughput = new ChartControl
        {
            Title = "Throughput (read from share)",
            Unit = "MB/s",
            LineColor = Color.FromArgb(0x2E, 0xCC, 0x71),
            MinTop = 10,
            ValueFormat = "0.0"
        };
        private readonly ChartControl _chartPing = new ChartControl
        {
            Title = "Latency (ICMP ping)",
            Unit = "ms",
            LineColor = Color.FromArgb(0x34, 0x98, 0xDB),
            MinTop = 2,
            FillArea = false,
            ValueFormat = "0.00"
        };

        private readonly ListBox _log = new ListBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(0x18, 0x1A, 0x1E),
            ForeColor = Color.FromArgb(0xD2, 0xD8, 0xE2),
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9F),
            IntegralHeight = false
        };

        /// <summary>
        /// Value labels keyed by the caption strings from BuildStats. SetStat and UpdateStats look
        /// labels up by the same literal strings, so a renamed caption must be renamed at every
        /// lookup or the indexer throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, Label> _stats = new Dictionary<string, Label>();

        /// <summary>
        /// One Sample per timer tick, trimmed in OnTick and copied whole into the report.
        /// </summary>
        private readonly List<Sample> _rows = new List<Sample>(); // for logging/export
        /// <summary>
        /// Every AddLog message with its time, kept for the report. AddLog caps it and ResetStats
        /// clears it at each successful start.
        /// </summary>
        private readonly List<(DateTime Time, string Message)> _events = new List<(DateTime, string)>();

        /// <summary>
        /// Wall-clock start of the current run; the report's start and end times are this value
        /// plus clock seconds.
        /// </summary>
        private DateTime _startWall = DateTime.Now;
        /// <summary>
        /// _lastBytes and _lastTick hold the engine byte total and clock time at the previous tick;
        /// they are the baseline for the per-tick throughput difference.
        /// </summary>
        private long _lastBytes;
        private double _lastTick;
        /// <summary>
        /// The minimum starts at double.MaxValue so the first qualifying sample replaces it. If
        /// MaxValue is still there later, no sample qualified, and Summary and the report print 0.
        /// </summary>
        private double _sumMbps, _maxMbps, _minMbps = double.MaxValue;
        private int _samples;
        private double _sumPing, _maxPing;
        private double _minPing = double.MaxValue;
        private int _pingOk;
        /// <summary>
        /// NaN until the first successful ping reply of a run; shown as '-' in the statistics and
        /// written to rows as -1.
        /// </summary>
        private double _lastPingMs = double.NaN;
        /// <summary>
        /// Set once the user edits the ping host field by hand. Nothing here clears it, so from
        /// then on path edits no longer overwrite the host.
        /// </summary>
        private bool _pingHostEditedByUser;
        /// <summary>
        /// Clock time of the first flat tick of the current stall, or -1 while data flows; any
        /// value of 0 or more means a stall is open.
        /// </summary>
        private double _stallStart = -1;
        private int _dropouts;
        private double _worstDropout;
        /// <summary>
        /// Start and end clock times of each counted dropout, copied into the report.
        /// </summary>
        private readonly List<(double Start, double End)> _dropoutRanges = new List<(double, double)>();

        private const string Copyright = "(C) vendor.example";

        // Version shown in the lower right corner, taken from the assembly version.
        private static string VersionText
        {
            get
            {
                var v = typeof(MainForm).Assembly.GetName().Version;
                return v == null ? "v.1.0.0" : $"v.{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        public MainForm()
        {
            Text = "LANtester - network adapter stress test";
            Icon = Compat.AppIcon;
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(960, 640);
            Size = new Size(1180, 840);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(0xF0, 0xF2, 0xF5);

            // The 250 ms interval is the sampling period: each tick adds one throughput point and
            // one row.
            _timer = new System.Windows.Forms.Timer { Interval = 250 };

            var outer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5
            };
            // The four fixed rows total 112 + 68 + 150 + 30 = 360 px. The 100 % row takes what is
            // left, so only the charts grow or shrink with the window.
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 112)); // controls
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // charts
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));  // statistics
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 150)); // log
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));  // copyright
            outer.Controls.Add(BuildTopPanel(), 0, 0);
            outer.Controls.Add(BuildCharts(), 0, 1);
            outer.Controls.Add(BuildStats(), 0, 2);
            outer.Controls.Add(BuildLog(), 0, 3);
            outer.Controls.Add(BuildFooter(), 0, 4);
            Controls.Add(outer);

            // events
            _txtPath.TextChanged += (_, _) =>
            {
                // Runs on every path change, including those made by Browse or the share picker,
                // and derives the ping target until the user has typed their own.
                if (!_pingHostEditedByUser) _txtPingHost.Text = ResolveHost(_txtPath.Text);
            };
            _txtPingHost.TextChanged += (_, _) =>
            {
                // Setting the text from the path handler also raises TextChanged. Only a change
                // while this box has focus counts as a user edit, so the auto-fill does not switch
                // itself off.
                if (_txtPingHost.Focused) _pingHostEditedByUser = true;
            };
            _numWindow.ValueChanged += (_, _) =>
            {
                // The window length is applied to both charts together so their time axes stay the
                // same width.
                _chartThroughput.WindowSeconds = (double)_numWindow.Value;
                _chartPing.WindowSeconds = (double)_numWindow.Value;
            };
            _btnBrowse.Click += (_, _) => BrowseForShare();
            _txtPath.DoubleClick += (_, _) => BrowseForShare();
            _btnStart.Click += (_, _) => StartTest();
            _btnStop.Click += (_, _) => StopTest("Test stopped by user.");
            _btnExport.Click += (_, _) => ExportReport();
            _btnClear.Click += (_, _) => ClearAll();
            _timer.Tick += OnTick;
            // Closing the window stops the timer, engine and ping and ends any sign-in, even in
            // the middle of a test.
            FormClosing += (_, _) => Shutdown();
            Shown += (_, _) =>
            {
                // Size is checked once the window is on screen. The caret then goes after the
                // preset leading backslashes.
                FitToScreen();
                _txtPath.Focus();
                _txtPath.SelectionStart = _txtPath.TextLength;
            };

            // These messages also go into _events, but a successful start clears that list. They
            // stay in the on-screen log and are not part of a report.
            AddLog("LANtester ready. Enter the UNC path of a share and start the test.");
            AddLog("Tip: the share needs at least one large file (1 GB or more works best) to read in a loop.");
        }

        /// <summary>
        /// The preferred size may be larger than the screen (e.g. 1180x840 on a
        /// 1366x768 display), which would clip the bottom of the window off-screen.
        /// </summary>
        private void FitToScreen()
        {
            // Example: a 1180x840 window on a 1366x728 working area at 0,0 becomes 1180x728 and
            // moves to (93, 0), centred in that area. A window that already fits keeps its size
            // and position.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            if (Width <= area.Width && Height <= area.Height) return;
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
        }

        // ------------------------------------------------------------ layout

        private Control BuildTopPanel()
        {
            // Local helper for captions. The 3 px downward shift lines the label text up with the
            // 23 px inputs placed at the same row y.
            Label L(string text, int x, int y, int w)
            {
                return new Label { Text = text, Left = x, Top = y + 3, Width = w, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
            }

            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
            // Absolute y positions of the three control rows inside the 112 px top row. All
            // controls are placed with SetBounds rather than a layout panel, so x positions and
            // widths must be kept from overlapping by hand.
            const int row1 = 8;   // share / user / password / ping host
            const int row2 = 40;  // tuning
            const int row3 = 74;  // actions

            panel.Controls.Add(L("Share / drive:", 8, row1, 82));
            _txtPath.SetBounds(92, row1, 258, 23);
            Compat.SetPlaceholder(_txtPath, @"\\192.168.1.113\share   or   Z:\");
            panel.Controls.Add(_txtPath);
            _btnBrowse.SetBounds(354, row1 - 1, 76, 25);
            panel.Controls.Add(_btnBrowse);

            panel.Controls.Add(L("User:", 444, row1, 40));
            _txtUser.SetBounds(486, row1, 110, 23);
            Compat.SetPlaceholder(_txtUser, "optional");
            panel.Controls.Add(_txtUser);

            panel.Controls.Add(L("Password:", 606, row1, 62));
            _txtPass.SetBounds(668, row1, 110, 23);
            panel.Controls.Add(_txtPass);

            panel.Controls.Add(L("Ping host:", 789, row1, 62));
            _txtPingHost.SetBounds(853, row1, 150, 23);
            panel.Controls.Add(_txtPingHost);

            var tips = new ToolTip();
            tips.SetToolTip(_btnBrowse, "Pick a network share, mapped drive or folder");
            tips.SetToolTip(_txtPath, "UNC path, a mapped drive or a local folder. Double-click to browse.");

            panel.Controls.Add(L("Threads:", 8, row2, 55));
            _numThreads.SetBounds(63, row2, 55, 23);
            panel.Controls.Add(_numThreads);

            panel.Controls.Add(L("Block (kB):", 130, row2, 68));
            _numChunk.SetBounds(198, row2, 70, 23);
            panel.Controls.Add(_numChunk);

            _chkUnbuffered.SetBounds(283, row2 + 2, 250, 22);
            panel.Controls.Add(_chkUnbuffered);

            panel.Controls.Add(L("Ping interval (ms):", 545, row2, 108));
            _numPingInterval.SetBounds(653, row2, 65, 23);
            panel.Controls.Add(_numPingInterval);

            panel.Controls.Add(L("Chart window (s):", 740, row2, 105));
            _numWindow.SetBounds(845, row2, 65, 23);
            panel.Controls.Add(_numWindow);

            _btnStart.SetBounds(8, row3, 120, 28);
            _btnStop.SetBounds(134, row3, 110, 28);
            _btnExport.SetBounds(256, row3, 120, 28);
            _btnClear.SetBounds(382, row3, 100, 28);
            panel.Controls.AddRange(new Control[] { _btnStart, _btnStop, _btnExport, _btnClear });

            _lblStatus.SetBounds(495, row3 + 6, 620, 20);
            _lblStatus.ForeColor = Color.FromArgb(0x5A, 0x60, 0x6A);
            // Also anchored to the right, so the status text widens with the window while the
            // other top controls stay fixed.
            _lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(_lblStatus);
            return panel;
        }

        private Control BuildCharts()
        {
            // The throughput chart gets 58 % of the chart area and ping gets 42 %; the extra top
            // margin on the ping chart separates the two.
            var holder = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(6, 0, 6, 0),
                RowStyles = { new RowStyle(SizeType.Percent, 58f), new RowStyle(SizeType.Percent, 42f) }
            };
            _chartThroughput.Dock = DockStyle.Fill;
            _chartPing.Dock = DockStyle.Fill;
            _chartPing.Margin = new Padding(3, 6, 3, 3);
            holder.Controls.Add(_chartThroughput, 0, 0);
            holder.Controls.Add(_chartPing, 0, 1);
            return holder;
        }

        private Control BuildStats()
        {
            // These captions are also the _stats keys. The column count and each column width (100
            // / 10 = 10 %) follow from the array length, so a new key adds a column automatically.
            string[] keys = { "Speed", "Average", "Peak", "Transferred", "Ping", "Ping max", "Packet loss", "I/O errors", "Dropouts", "Elapsed" };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = keys.Length,
                RowCount = 2,
                Padding = new Padding(6, 2, 6, 4),
                BackColor = Color.FromArgb(0xF0, 0xF2, 0xF5)
            };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var captionFont = new Font("Segoe UI", 8F);
            var valueFont = new Font("Segoe UI", 12F, FontStyle.Bold);
            for (int i = 0; i < keys.Length; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / keys.Length));
                var caption = new Label
                {
                    Text = keys[i],
                    Font = captionFont,
                    ForeColor = Color.FromArgb(0x78, 0x7E, 0x88),
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0)
                };
                var value = new Label
                {
                    Text = "-",
                    Font = valueFont,
                    ForeColor = Color.FromArgb(0x1E, 0x22, 0x28),
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0),
                    AutoEllipsis = true
                };
                _stats[keys[i]] = value;
                grid.Controls.Add(caption, i, 0);
                grid.Controls.Add(value, i, 1);
            }

            _stats["Speed"].ForeColor = Color.FromArgb(0x1E, 0x8C, 0x50);
            _stats["Ping"].ForeColor = Color.FromArgb(0x1E, 0x6E, 0xAA);
            return grid;
        }

        private Control BuildLog()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 0, 6, 2) };
            panel.Controls.Add(_log);
            return panel;
        }

        private Control BuildFooter()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 8) };
            var font = new Font("Segoe UI", 8F);
            var color = Color.FromArgb(0x82, 0x88, 0x92);
            panel.Controls.Add(new Label { Text = Copyright, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = color, Font = font });
            panel.Controls.Add(new Label { Text = VersionText, Dock = DockStyle.Left, Width = 120, TextAlign = ContentAlignment.MiddleLeft, ForeColor = color, Font = font });
            return panel;
        }

        /// <summary>
        /// Throws KeyNotFoundException for any key not created in BuildStats.
        /// </summary>
        private void SetStat(string key, string value) => _stats[key].Text = value;

        private void AddLog(string message)
        {
            // _events feeds the report. Once it passes 5000 entries it loses its oldest 1000 in
            // one step (5001 becomes 4001), rather than one removal on every call.
            _events.Add((DateTime.Now, message));
            if (_events.Count > 5000) _events.RemoveRange(0, 1000);
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
            // BeginUpdate and EndUpdate suspend repainting, so the insert and any trimming redraw
            // only once.
            _log.BeginUpdate();
            // Newest line goes on top, so the oldest lines are at the bottom and are removed from
            // there once the box holds more than 2000.
            _log.Items.Insert(0, line);
            while (_log.Items.Count > 2000) _log.Items.RemoveAt(_log.Items.Count - 1);
            _log.EndUpdate();
        }

        // ------------------------------------------------------------ browse / start / stop

        /// <summary>Folder picker for a share, drive or folder.</summary>
        private void BrowseForShare()
        {
            // Browsing is ignored while a test runs, so the path field keeps showing the path
            // under test.
            if (_engine.Running) return;

            // A bare server name (\\server) cannot be chosen with a folder
            // dialog - list its shares instead and fill in the picked one.
            if (IsServerOnly(_txtPath.Text))
            {
                if (TryPickShare(_txtPath.Text.Trim(), out string chosen))
                {
                    _txtPath.Text = chosen;
                    _txtPath.SelectionStart = _txtPath.TextLength;
                }
                return;
            }

            using (var dialog = new FolderBrowserDialog
            {
                Description = "Select the network share, mapped drive or folder to read from",
                ShowNewFolderButton = false
            })
            {
                // Start in the field's current folder if it still exists.
                string current = _txtPath.Text.Trim();
                try
                {
                    // Length > 3 skips a bare drive root such as Z:\ (3 characters) and short
                    // fragments; those open the dialog at My Computer. Any exception from the
                    // check or the assignment takes the same fallback.
                    if (current.Length > 3 && Directory.Exists(current))
                        dialog.SelectedPath = current;
                    else
                        dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                }
                catch
                {
                    dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                }

                // Cancelling leaves the path field unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _txtPath.Text = dialog.SelectedPath;
                _txtPath.SelectionStart = _txtPath.TextLength;
            }
        }

        /// <summary>Ping target derived from the test path (UNC server or the server behind a mapped drive).</summary>
        private static string ResolveHost(string path)
        {
            string p = path.Trim();
            // Example: '\\nas\data' goes straight to HostFromUnc. 'Z:\movies' asks NetShare for
            // the remote name of 'Z:' and takes its server. A local folder or an unmapped drive
            // gives an empty host, which OnStarted treats as ping disabled.
            if (p.StartsWith(@"\\")) return PingMonitor.HostFromUnc(p);
            if (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))
            {
                // mapped drive: resolve the UNC behind it, otherwise no target
                string unc = NetShare.GetRemoteName(p.Substring(0, 2));
                return unc == null ? "" : PingMonitor.HostFromUnc(unc);
            }
            return "";
        }

        /// <summary>True when the text is just "\\server" with no share name.</summary>
        private static bool IsServerOnly(string path)
        {
            // Trailing slashes are stripped first, so '\\srv\' counts as server-only like '\\srv'.
            // '\\srv\share' has a backslash after the prefix and does not. A bare '\\' trims to an
            // empty string and is rejected.
            string p = path.Trim().TrimEnd('\\', '/');
            return p.StartsWith(@"\\") && p.Length > 2 && !p.Substring(2).Contains(@"\");
        }

        /// <summary>
        /// Lists the shares on <paramref name="server"/> and lets the user pick
        /// one. Returns false (and explains why) when the list is not available.
        /// </summary>
        private bool TryPickShare(string server, out string share)
        {
            share = "";
            // The wait cursor is restored in finally, so it is reset even when ListShares throws;
            // the exception itself still reaches the caller.
            Cursor = Cursors.WaitCursor;
            string[] names;
            try
            {
                names = NetShare.ListShares(server);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // An empty array stands for both a server with no shares and a failed listing. A
            // non-empty LastEnumMessage is shown as the reason; otherwise a generic sign-in hint
            // is shown.
            if (names.Length == 0)
            {
                string enumReason = NetShare.LastEnumMessage.Length > 0
                    ? "Reason: " + NetShare.LastEnumMessage + "\r\n\r\n"
                    : "The server may require sign-in (fill in User and Password) or it blocks browsing.\r\n\r\n";
                AddLog("Could not list shares on " + server + (NetShare.LastEnumMessage.Length > 0 ? " - " + NetShare.LastEnumMessage : ""));
                // TrimEnd drops only trailing backslashes, so a server typed as '\\srv\' gets the
                // hint '\\srv\share'.
                MessageBox.Show(this,
                    server + " is a server name, not a share, so it cannot be read directly.\r\n" +
                    "Its share list could not be retrieved either.\r\n\r\n" +
                    enumReason +
                    "Enter the full path including the share name, for example " +
                    server.TrimEnd('\\') + @"\share",
                    "LANtester", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            using (var picker = new SharePicker(server, names))
            {
                // Cancelling, or closing the picker without a selection, returns false and leaves
                // share empty.
                if (picker.ShowDialog(this) != DialogResult.OK || picker.Selected == null) return false;
                share = picker.Selected;
                AddLog("Share selected: " + share);
                return true;
            }
        }

        private void StartTest()
        {
            string path = _txtPath.Text.Trim();
            // Rejects anything under 3 characters and the bare prefix: 'Z:' fails, while 'Z:\' is
            // passed on to the engine.
            if (path.Length < 3 || path == @"\\")
            {
                MessageBox.Show(this, "Enter a share (\\\\192.168.1.113\\share), a mapped drive (Z:\\) or a folder,\r\nor use Browse... to pick one.", "LANtester", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtPath.Focus();
                return;
            }

            // "\\server" alone is not a valid target - offer the share list.
            if (IsServerOnly(path))
            {
                // If the picker is cancelled or no list is available, the start is abandoned
                // before any button is disabled.
                if (!TryPickShare(path, out string chosen)) return;
                path = chosen;
                _txtPath.Text = chosen;
            }

            // Connect and scan for the file list off the UI thread.
            _btnStart.Enabled = false;
            // Start and Browse stay disabled until OnStarted runs, so a second start cannot begin
            // while the worker is still connecting.
            _btnBrowse.Enabled = false;
            _lblStatus.Text = "Connecting and scanning for files...";
            Cursor = Cursors.WaitCursor;

            // Control values are read here on the UI thread and captured by the lambda, because
            // Windows Forms controls may only be used from the thread that created them.
            int threads = (int)_numThreads.Value;
            int chunk = (int)_numChunk.Value * 1024;
            bool unbuffered = _chkUnbuffered.Checked;
            string user = _txtUser.Text.Trim();
            string pass = _txtPass.Text;

            Task.Run(() =>
            {
                string error = null;
                try
                {
                    // Sign-in happens only when a user name is given. Connect returns null on
                    // success or an error text; the error becomes an exception, so the catch below
                    // handles it like any other start failure.
                    if (user.Length > 0)
                    {
                        string authError = NetShare.Connect(path, user, pass);
                        if (authError != null) throw new InvalidOperationException("Sign-in to the share failed: " + authError);
                        // Recorded so StopTest, Shutdown or the failure path below can disconnect
                        // exactly the path that was connected.
                        _connectedShare = path;
                    }
                    // The clock restarts before the engine starts, so engine activity, ping
                    // samples, chart points and rows all share the same time zero.
                    _clock.Restart();
                    _engine.Clock = _clock;
                    _ping.Clock = _clock;
                    _engine.Start(path, threads, chunk, unbuffered);
                }
                catch (Exception ex)
                {
                    // The message is handed to OnStarted instead of being shown here, because
                    // dialogs must come from the UI thread.
                    error = ex.Message;
                    // A sign-in that worked is closed again when the engine start fails.
                    if (_connectedShare != null)
                    {
                        NetShare.Disconnect(_connectedShare);
                        _connectedShare = null;
                    }
                }
                // BeginInvoke queues OnStarted on the UI thread without blocking the worker.
                BeginInvoke(new Action(() => OnStarted(error, path)));
            });
        }

        /// <summary>
        /// Path of an active sign-in made by StartTest, or null when there is none. It is written
        /// on the worker thread and read by the UI-thread stop paths.
        /// </summary>
        private string _connectedShare; // set when Connect succeeded

        private void OnStarted(string error, string path)
        {
            Cursor = Cursors.Default;
            // On failure only Start and Browse are re-enabled; Stop was never enabled for this
            // attempt.
            if (error != null)
            {
                _btnStart.Enabled = true;
                _btnBrowse.Enabled = true;
                _lblStatus.Text = "Start failed.";
                AddLog("START FAILED: " + error.Replace("\r\n", " "));
                MessageBox.Show(this, error, "LANtester - start failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Aggregates, rows, events, dropouts and charts are reset only after a successful
            // start, so a failed start leaves the previous run's data available for export.
            ResetStats();
            _startWall = DateTime.Now;
            string host = _txtPingHost.Text.Trim();
            // An empty host leaves the ping monitor unstarted for this run.
            if (host.Length > 0)
            {
                _ping.Start(host, (int)_numPingInterval.Value, 1000, 32);
                AddLog("Pinging " + host + " every " + _numPingInterval.Value + " ms.");
            }
            else
            {
                AddLog("Ping disabled (no target host).");
            }

            // Zeroing the baselines matches the restarted clock, so the first tick measures from
            // time zero.
            _lastBytes = 0;
            _lastTick = 0;
            _timer.Start();
            _btnStop.Enabled = true;
            _lblStatus.Text = "Running: " + path + "  |  " + _engine.FileCount + " file(s), " +
                              _numThreads.Value + " threads, " + _numChunk.Value + " kB blocks" +
                              (_chkUnbuffered.Checked ? ", cache bypassed" : "");
            AddLog("TEST STARTED: " + path);
        }

        private void StopTest(string reason)
        {
            // A stall still open at stop is closed here, with the current clock as its end and the
            // same 1 s threshold as OnTick, so a transfer that never recovered is still counted.
            if (_stallStart >= 0)
            {
                double end = _clock.Elapsed.TotalSeconds;
                double gap = end - _stallStart;
                if (gap >= 1.0)
                {
                    _dropouts++;
                    if (gap > _worstDropout) _worstDropout = gap;
                    _dropoutRanges.Add((_stallStart, end));
                    AddLog(FormattableString.Invariant($"TRANSFER DROPOUT: {gap:0.0} s with no data, still ongoing when stopped"));
                }
                _stallStart = -1;
            }
            // The timer stops first, so no further samples are added after the stop. DrainLogs
            // then collects the last messages queued by the engine and the ping monitor.
            _timer.Stop();
            _engine.Stop();
            _ping.Stop();
            DrainLogs();

            if (_connectedShare != null)
            {
                NetShare.Disconnect(_connectedShare);
                _connectedShare = null;
            }

            _btnStart.Enabled = true;
            _btnBrowse.Enabled = true;
            _btnStop.Enabled = false;
            _lblStatus.Text = "Stopped. " + Summary();
            AddLog(reason);
            AddLog("RESULT: " + Summary());
        }

        private string Summary()
        {
            // Invariant formatting keeps a period as the decimal separator whatever the system
            // culture. The unset minimum is printed as 0.
            double avg = _samples > 0 ? _sumMbps / _samples : 0;
            return FormattableString.Invariant($"avg {avg:0.0} MB/s, peak {_maxMbps:0.0} MB/s, min {(_minMbps == double.MaxValue ? 0 : _minMbps):0.0} MB/s, {LoadEngine.FormatBytes(_engine.TotalBytes)} transferred, {_engine.Errors} I/O errors, {_dropouts} transfer dropout(s) (longest {_worstDropout:0.0} s), {_ping.LossPercent:0.00} % ping loss");
        }

        private void ResetStats()
        {
            // The on-screen log and the statistic labels are left untouched here; ClearAll clears
            // those separately.
            _sumMbps = _maxMbps = 0;
            _minMbps = double.MaxValue;
            _samples = 0;
            _sumPing = _maxPing = 0;
            _minPing = double.MaxValue;
            _pingOk = 0;
            _lastPingMs = double.NaN;
            _stallStart = -1;
            _dropouts = 0;
            _worstDropout = 0;
            _rows.Clear();
            _events.Clear();
            _dropoutRanges.Clear();
            _chartThroughput.Reset();
            _chartPing.Reset();
        }

        private void ClearAll()
        {
            // Clearing is ignored while a test runs.
            if (_engine.Running) return;
            ResetStats();
            _log.Items.Clear();
            foreach (var kv in _stats) kv.Value.Text = "-";
            _lblStatus.Text = "Ready.";
        }

        // ------------------------------------------------------------ sampling

        private void OnTick(object sender, EventArgs e)
        {
            // The interval is measured from the clock, so a late tick still gives a correct rate.
            // A zero or negative interval would divide by zero or run backwards, so it is skipped
            // without moving the baseline.
            double now = _clock.Elapsed.TotalSeconds;
            double dt = now - _lastTick;
            if (dt <= 0) return;
            _lastTick = now;

            long total = _engine.TotalBytes;
            // Example: 26,214,400 new bytes over dt = 0.25 s gives 26214400 / 0.25 / 1048576 = 100
            // MB/s in binary megabytes, shown further down as 800 Mb/s.
            double mbps = (total - _lastBytes) / dt / 1048576.0;
            _lastBytes = total;
            // A shrinking byte total would give a negative rate, so it is clamped to zero before
            // it enters the aggregates.
            if (mbps < 0) mbps = 0;

            // Both charts get the same Now, so their windows scroll together even in a tick with
            // no ping sample.
            _chartThroughput.Now = now;
            _chartPing.Now = now;
            _chartThroughput.AddPoint(now, mbps);

            _samples++;
            _sumMbps += mbps;
            if (mbps > _maxMbps) _maxMbps = mbps;
            // The minimum counts only samples after the first 2 s; the peak and the average
            // include every tick.
            if (now > 2.0 && mbps < _minMbps) _minMbps = mbps; // ignore the ramp-up seconds

            // I/O dropouts: a flat throughput while the engine runs counts as a stall.
            // Once a stall lasts a second, every tick of it gets a marker on the chart.
            if (_engine.Running)
            {
                // Below 0.05 MB/s (about 51 KiB/s) a tick counts as flat. Example with 250 ms
                // ticks: a first flat tick at 10.0 s opens the stall, ticks from 11.0 s on get
                // markers, and data at 12.5 s closes it as a 2.5 s dropout. A stall shorter than 1
                // s is discarded.
                if (mbps < 0.05)
                {
                    if (_stallStart < 0)
                    {
                        _stallStart = now;
                    }
                    else if (now - _stallStart >= 1.0)
                    {
                        _chartThroughput.AddMark(now);
                    }
                }
                else if (_stallStart >= 0)
                {
                    double gap = now - _stallStart;
                    if (gap >= 1.0)
                    {
                        _dropouts++;
                        if (gap > _worstDropout) _worstDropout = gap;
                        _dropoutRanges.Add((_stallStart, now));
                        AddLog(FormattableString.Invariant($"TRANSFER DROPOUT: {gap:0.0} s with no data (dropouts so far: {_dropouts})"));
                    }
                    _stallStart = -1;
                }
            }

            bool pingLost = false;
            // Drains every ping sample queued since the last tick. Each sample keeps its own time
            // T, so points land at the ping time rather than the tick time.
            while (_ping.Samples.TryDequeue(out PingSample s))
            {
                if (s.Lost)
                {
                    // A lost ping is plotted as a NaN point plus a marker. pingLost reflects only
                    // the last sample drained in this tick and stays false if none arrived.
                    _chartPing.AddPoint(s.T, double.NaN);
                    _chartPing.AddMark(s.T);
                    pingLost = true;
                }
                else
                {
                    _chartPing.AddPoint(s.T, s.Ms);
                    _lastPingMs = s.Ms;
                    _sumPing += s.Ms;
                    _pingOk++;
                    if (s.Ms > _maxPing) _maxPing = s.Ms;
                    if (s.Ms < _minPing) _minPing = s.Ms;
                    pingLost = false;
                }
            }

            // Mb/s on the throughput chart, current ping loss on the ms chart.
            _chartThroughput.Extra = "(" + (mbps * 8).ToString("0") + " Mb/s)";
            // The loss text appears only once a ping has been sent, so no percentage is shown for
            // zero sends.
            _chartPing.Extra = _ping.Sent > 0 ? _ping.LossPercent.ToString("0.0") + " % loss" : "";

            // A ping value of -1 marks a row taken before any successful reply.
            _rows.Add(new Sample(now, mbps, double.IsNaN(_lastPingMs) ? -1 : _lastPingMs, pingLost));
            // At the nominal four ticks per second, 600,000 rows cover about 41.7 hours. Past
            // that, the oldest 100,000 rows (about 6.9 hours) are dropped in one step, and report
            // samples then begin later than the run did.
            if (_rows.Count > 600000) _rows.RemoveRange(0, 100000); // keep memory bounded on long runs

            DrainLogs();
            UpdateStats(now, mbps);
            _chartThroughput.Invalidate();
            _chartPing.Invalidate();
        }

        /// <summary>
        /// Moves queued engine and ping messages into the log on the UI thread; called on each tick
        /// and once more at stop.
        /// </summary>
        private void DrainLogs()
        {
            while (_engine.Log.TryDequeue(out string m)) AddLog(m);
            while (_ping.Log.TryDequeue(out string m)) AddLog(m);
        }

        private void UpdateStats(double t, double mbps)
        {
            // These labels use the current culture's number format, unlike the invariant Summary.
            double avg = _samples > 0 ? _sumMbps / _samples : 0;
            SetStat("Speed", mbps.ToString("0.0") + " MB/s");
            SetStat("Average", avg.ToString("0.0") + " MB/s");
            SetStat("Peak", _maxMbps.ToString("0.0") + " MB/s");
            SetStat("Transferred", LoadEngine.FormatBytes(_engine.TotalBytes));
            SetStat("Ping", double.IsNaN(_lastPingMs) ? "-" : _lastPingMs.ToString("0.00") + " ms");
            SetStat("Ping max", _pingOk > 0 ? _maxPing.ToString("0.00") + " ms" : "-");
            SetStat("Packet loss", _ping.Sent > 0 ? _ping.LossPercent.ToString("0.00") + " %  (" + _ping.Lost + "/" + _ping.Sent + ")" : "-");

            // The error and dropout counters switch to the alert colour once they are non-zero and
            // back to the normal text colour at zero.
            var errors = _stats["I/O errors"];
            errors.Text = _engine.Errors.ToString();
            errors.ForeColor = _engine.Errors > 0 ? Color.FromArgb(0xC0, 0x39, 0x2B) : Color.FromArgb(0x1E, 0x22, 0x28);

            var drops = _stats["Dropouts"];
            drops.Text = _dropouts == 0 ? "0" : _dropouts + "  (max " + _worstDropout.ToString("0.0") + " s)";
            drops.ForeColor = _dropouts > 0 ? Color.FromArgb(0xC0, 0x39, 0x2B) : Color.FromArgb(0x1E, 0x22, 0x28);

            // Example: 90,061 s gives TotalHours 25, so the label reads '25:01:01'.
            var elapsed = TimeSpan.FromSeconds(t);
            // Hours come from TotalHours so that a run of a day or more does not start again at 00.
            SetStat("Elapsed", ((int)elapsed.TotalHours).ToString("00") + elapsed.ToString(@"\:mm\:ss"));
        }

        // ------------------------------------------------------------ report

        private void ExportReport()
        {
            // _rows is empty before the first tick of a run and after ClearAll, so there is
            // nothing to report yet.
            if (_rows.Count == 0)
            {
                MessageBox.Show(this, "There is no data to save yet.", "LANtester", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new SaveFileDialog
            {
                Filter = "HTML report (*.html)|*.html",
                FileName = "lantester_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                // Duration is the clock time of the last row, not of the stop. End is therefore
                // the wall start plus the last sample's time.
                double duration = _rows[_rows.Count - 1].T;
                // The lists are copied, so the report is built from a snapshot that later ticks or
                // a reset cannot change.
                var data = new ReportData
                {
                    Share = _txtPath.Text.Trim(),
                    PingHost = _txtPingHost.Text.Trim(),
                    Threads = (int)_numThreads.Value,
                    BlockKb = (int)_numChunk.Value,
                    Unbuffered = _chkUnbuffered.Checked,
                    PingIntervalMs = (int)_numPingInterval.Value,
                    Start = _startWall,
                    End = _startWall.AddSeconds(duration),
                    Duration = duration,
                    TotalBytes = _engine.TotalBytes,
                    IoErrors = _engine.Errors,
                    AvgMbps = _samples > 0 ? _sumMbps / _samples : 0,
                    PeakMbps = _maxMbps,
                    MinMbps = _minMbps == double.MaxValue ? 0 : _minMbps,
                    AvgPing = _pingOk > 0 ? _sumPing / _pingOk : 0,
                    MinPing = _minPing == double.MaxValue ? 0 : _minPing,
                    MaxPing = _maxPing,
                    PingSent = _ping.Sent,
                    PingLost = _ping.Lost,
                    Dropouts = _dropouts,
                    WorstDropout = _worstDropout,
                    DropoutRanges = new List<(double Start, double End)>(_dropoutRanges),
                    Events = new List<(DateTime Time, string Message)>(_events),
                    Samples = new List<Sample>(_rows)
                };

                try
                {
                    ReportBuilder.AppVersion = VersionText;
                    ReportBuilder.AppCopyright = Copyright;
                    // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                    File.WriteAllText(dialog.FileName, ReportBuilder.Build(data), new UTF8Encoding(false));
                    AddLog("Report saved: " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    // After a failed write the open-in-browser prompt is skipped.
                    MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (MessageBox.Show(this, "Report saved.\r\n\r\nOpen it in the browser now?", "LANtester",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // UseShellExecute opens the file with the default handler for .html; a failure
                    // to open is only logged.
                    try { Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
                    catch (Exception ex) { AddLog("Could not open the report: " + ex.Message); }
                }
            }
        }

        private void Shutdown()
        {
            // Unlike StopTest, it writes no log or summary and leaves _connectedShare set, since
            // the form is closing.
            _timer.Stop();
            _engine.Stop();
            _ping.Stop();
            if (_connectedShare != null) NetShare.Disconnect(_connectedShare);
        }
    }
}
