/*
 * Manages one dedicated game server install from a single window. Launcher settings are stored as
 * JSON under local app data; the server executable is started with arguments built from them, and
 * it is stopped through the server's local HTTP admin API before a kill is offered. A two-second
 * timer finds the server process by its full image path, updates the status line and buttons, and
 * reports an unexpected exit when the process vanishes with no stop, update or restart in
 * progress. A background thread serves one named-pipe command per connection, runs it on the UI
 * thread and replies with JSON status. It also runs steamcmd to install or validate the server,
 * and edits the INI file's OptionSettings line in a grid.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace PalManager;

public partial class MainForm : Form
{
    /// <summary>
    /// Per-user folder that holds the JSON config and the steamcmd copy that DownloadSteamCmd
    /// installs.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElvoRio");
    private static readonly string CfgPath = Path.Combine(BaseDir, "palmanager.json");

    /// <summary>
    /// Shared dark palette used by the control factories below and by the grid styling.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(30, 30, 34), Panel2 = Color.FromArgb(42, 42, 48), Fg = Color.Gainsboro, Accent = Color.FromArgb(70, 130, 200);

    /// <summary>
    /// Replaced wholesale by LoadCfg. Once the controls exist, they hold the current values and cfg
    /// only catches up when Apply runs.
    /// </summary>
    private Config cfg = new();
    /// <summary>
    /// Only used to attach output redirection to a launched server. Status and stopping go through
    /// FindRunning, so a server started outside this window is handled the same way.
    /// </summary>
    private Process? ownProc;
    /// <summary>
    /// Set on every refresh that finds the server and cleared when it is gone. A change from set to
    /// not found is what triggers crash handling.
    /// </summary>
    private DateTime? lastSeenRunning;
    /// <summary>
    /// Set before any deliberate stop so that the process disappearing is not reported as a crash.
    /// It is cleared again on a successful start.
    /// </summary>
    private bool stopRequested;
    /// <summary>
    /// True while steamcmd runs. It disables Start and Update, suppresses crash detection, and
    /// makes Reply report the "Updating" state.
    /// </summary>
    private bool updating;
    private TextBox log = null!, tFolder = null!, tExtra = null!, tSteamCmd = null!;
    private NumericUpDown nGame = null!, nPublic = null!, nQuery = null!, nPlayers = null!;
    private CheckBox cLobby = null!, cAuto = null!;
    private Label lStatus = null!, lWarn = null!, lIni = null!;
    private Button bStart = null!, bStop = null!, bUpdate = null!;
    private DataGridView grid = null!;
    /// <summary>
    /// Keys in the order ReadIni parsed them, because the dictionary gives no order guarantee.
    /// Every ReadIni call clears and refills it, including the calls made during stop and save.
    /// </summary>
    private List<string> iniKeysOrder = new();

    /// <summary>
    /// Derived from cfg.ServerFolder, so a folder typed into the box only takes effect here after
    /// Apply.
    /// </summary>
    private string ExePath => Path.Combine(cfg.ServerFolder, "Pal", "Binaries", "Win64", "PalServer-Win64-Shipping-Cmd.exe");
    private string IniPath => Path.Combine(cfg.ServerFolder, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");

    public MainForm()
    {
        Text = "PalManager 3.0.1 - Palworld Server Manager";
        Size = new Size(1100, 880);
        BackColor = Bg; ForeColor = Fg; Font = new Font("Segoe UI", 9.5f);
        LoadCfg();

        // Runs after LoadCfg, so the prompt appears only when the saved folder is empty or
        // missing. The controls do not exist yet, so only cfg is updated, and BuildMain then shows
        // the chosen path.
        MaybeFirstRun();

        var tabs = new TabControl { Dock = DockStyle.Fill };
        // Sets every tab page's bounds to the tab control's display rectangle on each layout pass.
        tabs.Layout += (_, _) => { foreach (Control page in tabs.Controls) page.Bounds = tabs.DisplayRectangle; };
        var tServer = new TabPage("Server") { BackColor = Bg };
        var tSettings = new TabPage("Raw INI") { BackColor = Bg };
        tabs.TabPages.Add(tServer); tabs.TabPages.Add(tSettings);

        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 230, BackColor = Color.Black, ForeColor = Color.LightGreen, Font = new Font("Consolas", 9) };

        Controls.Add(tabs); Controls.Add(log);
        BuildMain(tServer);
        BuildSettings(tSettings);
        BuildAdminTabs(tabs);   // Players, Performance, Game Settings, Scheduler/Backups, Discord

        // A Windows Forms timer ticks on the UI thread, so RefreshStatus can touch controls
        // directly every two seconds.
        var t = new System.Windows.Forms.Timer { Interval = 2000 };
        t.Tick += (_, _) => RefreshStatus();
        t.Start();
        // SaveCfg calls Apply first, so whatever is on screen at close is persisted.
        FormClosing += (_, _) => SaveCfg();
        ValidatePorts();
        RefreshStatus();
        Directory.CreateDirectory(BaseDir);
        Log("PalManager 3.0.1 started. Config: " + CfgPath);
        StartTimers();
        // The pipe thread starts only once the window is shown because HandleRemote relies on
        // Invoke, which needs the form's handle. As a background thread it does not keep the
        // process alive after the form closes.
        Shown += (_, _) =>
        {
            // Remote control pipe: Program.PipeName (status/start/stop/forcestop/restart/update/save/backup, show)
            new Thread(PipeLoop) { IsBackground = true }.Start();
        };
    }

    // ---------------------------------------------------------------- main tab
    private Label L(Control p, string t, int x, int y)
    {
        var l = new Label { Text = t, Left = x, Top = y + 3, AutoSize = true, ForeColor = Fg };
        p.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Control factories share one pattern: place the control at absolute coordinates, apply the
    /// palette, add it to the parent and return it so the caller can keep a reference.
    /// </summary>
    private Button B(Control p, string t, int x, int y, int w, EventHandler h)
    {
        var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = Fg };
        b.FlatAppearance.BorderColor = Accent;
        b.Click += h;
        p.Controls.Add(b);
        return b;
    }

    private TextBox T(Control p, int x, int y, int w, string v)
    {
        var t = new TextBox { Left = x, Top = y, Width = w, Text = v, BackColor = Panel2, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle };
        p.Controls.Add(t);
        return t;
    }

    private NumericUpDown N(Control p, int x, int y, int v, int max = 65535)
    {
        // The value is clamped because setting Value outside Minimum..Maximum throws. For example,
        // a saved port of 0 shows as 1 and a saved MaxPlayers of 200 shows as 128.
        var n = new NumericUpDown { Left = x, Top = y, Width = 90, Minimum = 1, Maximum = max, Value = Math.Clamp(v, 1, max), BackColor = Panel2, ForeColor = Fg };
        // Any change re-runs the port checks, so the warning label follows unsaved edits.
        n.ValueChanged += (_, _) => ValidatePorts();
        p.Controls.Add(n);
        return n;
    }

    private void BuildMain(Control p)
    {
        L(p, "Server folder:", 12, 14);
        tFolder = T(p, 130, 12, 640, cfg.ServerFolder);
        B(p, "Browse...", 780, 10, 90, (_, _) =>
        {
            using var d = new FolderBrowserDialog { SelectedPath = tFolder.Text };
            // Apply runs immediately so that ExePath and IniPath follow the new folder without a
            // separate save.
            if (d.ShowDialog() == DialogResult.OK) { tFolder.Text = d.SelectedPath; Apply(); }
        });
        B(p, "About...", 880, 10, 90, (_, _) => ShowAbout());
        // Typed edits to the folder are also applied when focus leaves the box.
        tFolder.Leave += (_, _) => Apply();

        L(p, "Game port:", 12, 50); nGame = N(p, 130, 48, cfg.GamePort);
        L(p, "Public port:", 240, 50); nPublic = N(p, 330, 48, cfg.PublicPort);
        L(p, "Steam query port:", 440, 50); nQuery = N(p, 570, 48, cfg.QueryPort);
        L(p, "Max players:", 12, 84); nPlayers = N(p, 130, 82, cfg.MaxPlayers, 128);
        cLobby = new CheckBox { Text = "Public lobby (-publiclobby)", Left = 240, Top = 84, AutoSize = true, Checked = cfg.PublicLobby, ForeColor = Fg };
        p.Controls.Add(cLobby);
        cAuto = new CheckBox { Text = "Auto-restart on crash (see Scheduler tab for loop limit)", Left = 470, Top = 84, AutoSize = true, Checked = cfg.AutoRestart, ForeColor = Fg };
        p.Controls.Add(cAuto);

        L(p, "Extra args:", 12, 118);
        tExtra = T(p, 130, 116, 740, cfg.ExtraArgs);

        lWarn = new Label { Left = 12, Top = 146, Width = 900, Height = 36, ForeColor = Color.IndianRed };
        p.Controls.Add(lWarn);

        // These async lambdas discard the (ok, msg) result. Interactive feedback comes from
        // dialogs and the log instead.
        bStart = B(p, "▶ Start", 12, 186, 110, async (_, _) => await StartServer());
        bStop = B(p, "■ Stop", 130, 186, 110, async (_, _) => await StopServer());
        B(p, "Save config", 248, 186, 110, (_, _) => { Apply(); SaveCfg(); Log("Config saved."); });

        lStatus = new Label { Left = 12, Top = 226, Width = 900, Height = 24, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        p.Controls.Add(lStatus);

        L(p, "steamcmd.exe:", 12, 268);
        tSteamCmd = T(p, 130, 266, 540, cfg.SteamCmdPath);
        B(p, "Browse...", 680, 264, 90, (_, _) =>
        {
            using var d = new OpenFileDialog { Filter = "steamcmd.exe|steamcmd.exe|All|*.*" };
            if (d.ShowDialog() == DialogResult.OK) { tSteamCmd.Text = d.FileName; Apply(); }
        });
        B(p, "Download SteamCMD", 780, 264, 150, async (_, _) => await DownloadSteamCmd());

        bUpdate = B(p, "⟳ Update / Validate server (app 2394010)", 12, 302, 300, async (_, _) => await UpdateServer());
    }

    // -------------------------------------------------------- settings editor
    private void BuildSettings(Control p)
    {
        lIni = new Label { Left = 12, Top = 10, Width = 900, Height = 20 };
        p.Controls.Add(lIni);
        B(p, "Load", 12, 34, 90, (_, _) => LoadIni());
        B(p, "Save (with .bak)", 110, 34, 140, (_, _) => SaveIni());
        B(p, "Copy from DefaultPalWorldSettings.ini", 258, 34, 280, (_, _) => CopyDefaultIni());

        grid = new DataGridView { Left = 12, Top = 72, Width = 920, Height = 380, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, BackgroundColor = Panel2, ForeColor = Color.Black, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        grid.DefaultCellStyle.BackColor = Panel2;
        grid.DefaultCellStyle.ForeColor = Fg;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Bg;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Fg;
        grid.Columns.Add("k", "Key"); grid.Columns.Add("v", "Value");
        // Keys are read-only because SaveIni writes them back verbatim, so only values can be
        // edited.
        grid.Columns[0].ReadOnly = true;
        grid.CellFormatting += (_, e) =>
        {
            // Only the display is masked; the cell keeps the real value, which is what SaveIni
            // writes. The mask is at least four bullets, so "ab" shows as "••••" and a
            // 10-character value shows as 10 bullets.
            if (e.ColumnIndex == 1 && e.Value != null && IsSecret(grid.Rows[e.RowIndex].Cells[0].Value as string))
            { e.Value = new string('•', Math.Max(4, e.Value.ToString()!.Length)); e.FormattingApplied = true; }
        };
        grid.EditingControlShowing += (_, e) =>
        {
            // The editor box of a secret key also hides its characters while the user types.
            if (e.Control is TextBox tb) tb.UseSystemPasswordChar = IsSecret(grid.CurrentRow?.Cells[0].Value as string);
        };

        p.Controls.Add(grid);
        // lIni and grid must already be assigned, because LoadIni writes to both.
        LoadIni();
    }

    /// <summary>
    /// Matches by suffix, ignoring case, so both "AdminPassword" and "serverpassword" count as
    /// secret. Null is not secret.
    /// </summary>
    private static bool IsSecret(string? k) => k != null && k.EndsWith("Password", StringComparison.OrdinalIgnoreCase);

    // -------------------------------------------------------------- helpers
    private void MaybeFirstRun()
    {
        // A saved folder that still exists skips the disclaimer and the picker. If the picker is
        // cancelled, ServerFolder keeps its old value, which may be empty.
        if (!string.IsNullOrWhiteSpace(cfg.ServerFolder) && Directory.Exists(cfg.ServerFolder)) return;
        MessageBox.Show(this,
            PalProduct.Disclaimer,
            "PalManager", MessageBoxButtons.OK, MessageBoxIcon.Information);
        using var dlg = new FolderBrowserDialog { Description = "Select your Palworld dedicated server folder, or an empty folder to install into with SteamCMD." };
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            cfg.ServerFolder = dlg.SelectedPath;
            // This is null when called from the constructor, before BuildMain has built the text
            // box.
            if (tFolder != null) tFolder.Text = cfg.ServerFolder;
        }
    }

    private void ShowAbout()
    {
        if (MessageBox.Show(this,
            PalProduct.Disclaimer + "\n\nOpen the tip page?",
            "About PalManager", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        {
            // Shell execution hands the URL to the system's default handler, and any failure to
            // launch it is ignored.
            try { Process.Start(new ProcessStartInfo(PalProduct.TipUrl) { UseShellExecute = true }); } catch { }
        }
    }

    private void LoadCfg()
    {
        // A missing file keeps the defaults. Unreadable or invalid JSON, or a literal null, falls
        // back to a fresh Config.
        try { if (File.Exists(CfgPath)) cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(CfgPath)) ?? new Config(); }
        catch { cfg = new Config(); }
        // With no steamcmd path configured, the copy that DownloadSteamCmd extracts under BaseDir
        // is adopted if it exists.
        if (string.IsNullOrEmpty(cfg.SteamCmdPath))
        {
            var d = Path.Combine(BaseDir, "tools", "steamcmd", "steamcmd.exe");
            if (File.Exists(d)) cfg.SteamCmdPath = d;
        }
    }

    private void SaveCfg()
    {
        // Apply runs first so the file reflects on-screen edits. Failures are only logged, because
        // this also runs during form closing.
        try { Apply(); Directory.CreateDirectory(BaseDir); File.WriteAllText(CfgPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { Log("Config save failed: " + ex.Message); }
    }

    private void Apply()
    {
        // Guards calls made before BuildMain has created the controls.
        if (tFolder == null) return;
        cfg.ServerFolder = tFolder.Text.Trim();
        cfg.GamePort = (int)nGame.Value;
        cfg.PublicPort = (int)nPublic.Value;
        cfg.QueryPort = (int)nQuery.Value;
        cfg.MaxPlayers = (int)nPlayers.Value;
        cfg.PublicLobby = cLobby.Checked;
        cfg.ExtraArgs = tExtra.Text;
        cfg.SteamCmdPath = tSteamCmd.Text.Trim();
        cfg.AutoRestart = cAuto.Checked;
        ApplyAdminTabs();
    }

    private void Log(string s)
    {
        // Callable from any thread: server output, steamcmd output and the pipe thread all arrive
        // off the UI thread. Those calls re-post themselves with the non-blocking BeginInvoke and
        // append on the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action(() => Log(s))); return; }
        log.AppendText($"[{DateTime.Now:HH:mm:ss}] {s}\r\n");
    }

    // ---------------------------------------------------------------- ports
    private List<string> PortProblems()
    {
        var issues = new List<string>();
        // Reads the spinners rather than cfg, so the warnings reflect unsaved edits. An empty list
        // means no problems were found. For example, game 8211 with query 8211 yields one issue,
        // while game 7780 yields the range issue.
        int g = (int)nGame.Value, pub = (int)nPublic.Value, q = (int)nQuery.Value;
        if (q == 27015) issues.Add("Query port 27015 is used by ARK (Steam query) — pick another (e.g. 27017).");
        if (g is >= 7777 and <= 7790) issues.Add($"Game port {g} is in ARK's range 7777-7790.");
        if (pub is >= 7777 and <= 7790) issues.Add($"Public port {pub} is in ARK's range 7777-7790.");
        if (q is >= 7777 and <= 7790) issues.Add($"Query port {q} is in ARK's range 7777-7790.");
        // Equal game and public ports are not flagged; only the game and query ports must differ.
        if (g == q) issues.Add("Game port and query port must differ.");
        return issues;
    }

    private void ValidatePorts()
    {
        // The null check covers calls made before the warning label exists.
        if (lWarn != null) lWarn.Text = string.Join("  ", PortProblems());
    }

    private static bool UdpInUse(int port)
    {
        // Matches a UDP listener on any local address by port number alone. If the listeners
        // cannot be enumerated, the result is false, so the start is not blocked.
        try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port); }
        catch { return false; }
    }

    // --------------------------------------------------- server discovery
    private Process? FindRunning()
    {
        string exe;
        // GetFullPath normalises the configured path so it compares equal to the module path; a
        // malformed folder means no server is found.
        try { exe = Path.GetFullPath(ExePath); } catch { return null; }
        foreach (var p in Process.GetProcessesByName("PalServer-Win64-Shipping-Cmd"))
        {
            // Reading MainModule can throw for processes this user cannot inspect, and those are
            // skipped. Matching the full path means a server with the same name from another
            // install folder is ignored.
            try { if (string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) return p; }
            catch { }
        }
        return null;
    }

    private void RefreshStatus()
    {
        var r = FindRunning();
        if (r != null)
        {
            var uptime = "";
            // Hours are totalled rather than wrapped, so a server running 1 day 2 h 5 m 3 s shows
            // "26h 5m 3s". If StartTime cannot be read, the uptime is left blank.
            try { var t = DateTime.Now - r.StartTime; uptime = $"{(int)t.TotalHours}h {t.Minutes}m {t.Seconds}s"; } catch { }
            long mb = 0;
            // Refresh reloads the cached counters before WorkingSet64 is read. Dividing bytes by
            // 1048576 gives MiB, so 3221225472 bytes shows as 3,072 MB.
            try { r.Refresh(); mb = r.WorkingSet64 / 1048576; } catch { }
            lStatus.Text = $"● Running   PID {r.Id}   Uptime {uptime}   RAM {mb:N0} MB";
            lStatus.ForeColor = Color.LimeGreen;
            lastSeenRunning = DateTime.Now;
        }
        else
        {
            lStatus.Text = "● Stopped";
            lStatus.ForeColor = Color.IndianRed;
            // Fires only on the change from seen-running to gone, and only when no stop, update or
            // restart flag is set. Clearing lastSeenRunning first means OnUnexpectedExit runs once
            // per disappearance, not on every later tick.
            if (lastSeenRunning != null && !stopRequested && !updating && !restartInProgress)
            { lastSeenRunning = null; OnUnexpectedExit(); }  // crash or external kill
            // Also cleared after a deliberate stop, so that stop cannot trigger a crash report on
            // a later tick.
            lastSeenRunning = null;
        }
        // Start and Update are available only when no server is found and no update runs; Stop is
        // available only when a server is found.
        bStart.Enabled = r == null && !updating;
        bStop.Enabled = r != null;
        bUpdate.Enabled = r == null && !updating;
    }

    private string BuildArgs()
    {
        // Fixed flags come first and the trimmed extra args are appended verbatim. For example,
        // ports 8211, 8211 and 27018, 32 players and the lobby on give "Pal -port=8211
        // -publicport=8211 -queryport=27018 -players=32 -publiclobby -logformat=Text -unattended
        // -nocrashreporter -NoCrashDialog".
        var sb = new StringBuilder($"Pal -port={cfg.GamePort} -publicport={cfg.PublicPort} -queryport={cfg.QueryPort} -players={cfg.MaxPlayers}");
        if (cfg.PublicLobby) sb.Append(" -publiclobby");
        sb.Append(" -logformat=Text -unattended -nocrashreporter -NoCrashDialog");
        if (!string.IsNullOrWhiteSpace(cfg.ExtraArgs)) sb.Append(' ').Append(cfg.ExtraArgs.Trim());
        return sb.ToString();
    }

    // ------------------------------------------------------------- start/stop
    private async Task<(bool ok, string msg)> StartServer(bool auto = false, bool remote = false)
    {
        // auto marks a start after a crash and remote marks a pipe command; both suppress dialogs.
        // Apply and SaveCfg run first so the launch uses the on-screen values and they persist.
        Apply();
        SaveCfg();
        // A server that is already running counts as success, so repeated start commands are
        // harmless.
        if (FindRunning() != null) { Log("Server already running."); return (true, "Server already running"); }
        if (!File.Exists(ExePath))
        {
            Log("Not found: " + ExePath);
            if (!auto && !remote) MessageBox.Show("Server executable not found:\n" + ExePath);
            return (false, "Server exe not found: " + ExePath);
        }
        var probs = PortProblems();
        if (probs.Count > 0)
        {
            // A remote start logs the port problems and continues, an auto start continues
            // silently, and an interactive start asks the user.
            if (remote) Log("Port warning: " + string.Join(" ", probs));
            else if (!auto && MessageBox.Show(string.Join("\n", probs) + "\n\nStart anyway?", "Port warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return (false, "Cancelled");
        }
        // Distinct avoids probing the same port twice when the game and query ports match. The
        // public port is not probed.
        foreach (var port in new[] { cfg.GamePort, cfg.QueryPort }.Distinct())
            if (UdpInUse(port))
            {
                Log($"UDP port {port} already in use by another process.");
                // Unattended starts refuse a busy port outright; only the interactive path can
                // override it.
                if (auto || remote) return (false, $"UDP port {port} already in use by another process");
                if (MessageBox.Show($"UDP port {port} is already in use by another process. Start anyway?", "Port in use", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return (false, $"UDP port {port} already in use by another process");
            }

        try
        {
            var psi = new ProcessStartInfo(ExePath, BuildArgs())
            {
                WorkingDirectory = cfg.ServerFolder,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Both redirected streams must be read asynchronously, or a full pipe buffer could
            // stall the server. Each line reaches the log through Log's thread marshalling.
            ownProc = Process.Start(psi)!;
            ownProc.OutputDataReceived += (_, e) => { if (e.Data != null) Log("[srv] " + e.Data); };
            ownProc.ErrorDataReceived += (_, e) => { if (e.Data != null) Log("[srv] " + e.Data); };
            ownProc.BeginOutputReadLine();
            ownProc.BeginErrorReadLine();
            // Cleared only after a successful launch, so a failed start leaves an earlier stop
            // intent in place.
            stopRequested = false;
            Log($"Started PID {ownProc.Id}: {BuildArgs()}");
            // Suppressed during a restart so that the stop and start do not each post a notice.
            if (!restartInProgress) Notify(auto ? "🔁 Palworld server auto-restarted after crash." : "🟢 Palworld server started.");
        }
        catch (Exception ex) { Log("Start failed: " + ex.Message); return (false, "Start failed: " + ex.Message); }
        // The short delay lets the new process appear before the status and buttons are refreshed.
        await Task.Delay(500);
        RefreshStatus();
        return (true, "Started");
    }

    private async Task<(bool ok, string msg)> SaveWorld()
    {
        // The INI is re-read on every call, so REST settings edited on disk apply without
        // restarting the manager. RESTAPIEnabled must equal True, ignoring case.
        var ini = ReadIni(out bool _);
        if (!ini.TryGetValue("RESTAPIEnabled", out var rest) || !rest.Equals("True", StringComparison.OrdinalIgnoreCase))
            return (false, "REST API not enabled");
        try
        {
            // The caller owns and disposes the client. Success means a 2xx status; any exception,
            // including a timeout, becomes a failure message.
            using var http = RestClient(ini, out var port);
            var res = await http.PostAsync($"http://127.0.0.1:{port}/v1/api/save", new StringContent("{}", Encoding.UTF8, "application/json"));
            Log("Save: " + (int)res.StatusCode);
            return (res.IsSuccessStatusCode, "Save HTTP " + (int)res.StatusCode);
        }
        catch (Exception ex) { return (false, "REST API failed: " + ex.Message); }
    }

    /// <summary>
    /// The port comes from RESTAPIPort and falls back to 8212 when the key is absent or empty. The
    /// password comes from AdminPassword with surrounding quotes removed, so a value of "x" in
    /// quotes authenticates as admin:x. The timeout is 15 seconds.
    /// </summary>
    private static HttpClient RestClient(Dictionary<string, string> ini, out string port)
    {
        ini.TryGetValue("RESTAPIPort", out port!);
        if (string.IsNullOrEmpty(port)) port = "8212";
        ini.TryGetValue("AdminPassword", out var pass);
        pass = (pass ?? "").Trim('"');
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + pass)));
        return http;
    }

    /// <summary>Instant kill (no save) — for forcestop.</summary>
    private (bool ok, string msg) ForceStop()
    {
        // Not running counts as success. stopRequested is set before the kill so the next timer
        // tick does not report a crash.
        var live = FindRunning();
        if (live == null) return (true, "Not running");
        stopRequested = true;
        // Kill(true) ends the whole process tree, then waits up to 10 seconds for the exit before
        // refreshing status.
        try { live.Kill(true); live.WaitForExit(10000); Log("Process killed."); Notify("🔴 Palworld server force-stopped."); RefreshStatus(); return (true, "Killed"); }
        catch (Exception ex) { return (false, "Kill failed: " + ex.Message); }
    }

    private async Task StopServer() => await StopServer(false);

    private async Task<(bool ok, string msg)> StopServer(bool remote)
    {
        // Sequence: save the world, request shutdown, then poll for the exit; if that fails,
        // either report failure (remote) or offer a kill (interactive).
        if (FindRunning() == null) { Log("Not running."); return (true, "Not running"); }
        stopRequested = true;
        bool accepted = false;
        var ini = ReadIni(out _);
        // Applies the same enablement check, port default and password handling as RestClient.
        if (ini.TryGetValue("RESTAPIEnabled", out var rest) && rest.Equals("True", StringComparison.OrdinalIgnoreCase))
        {
            ini.TryGetValue("RESTAPIPort", out var port);
            if (string.IsNullOrEmpty(port)) port = "8212";
            ini.TryGetValue("AdminPassword", out var pass);
            pass = (pass ?? "").Trim('"');
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + pass)));
                Log("REST API: saving world (port " + port + ")...");
                var save = await http.PostAsync($"http://127.0.0.1:{port}/v1/api/save", new StringContent("{}", Encoding.UTF8, "application/json"));
                Log("Save: " + (int)save.StatusCode);
                // Asks the server to shut down after 5 seconds and broadcast the given message;
                // only a 2xx response counts as accepted.
                var sd = await http.PostAsync($"http://127.0.0.1:{port}/v1/api/shutdown", new StringContent("{\"waittime\":5,\"message\":\"Server shutting down\"}", Encoding.UTF8, "application/json"));
                Log("Shutdown: " + (int)sd.StatusCode);
                accepted = sd.IsSuccessStatusCode;
                if (accepted)
                {
                    // Polls once a second for up to 30 tries, so it gives the server roughly 30
                    // seconds to exit after accepting.
                    for (int i = 0; i < 30 && FindRunning() != null; i++) await Task.Delay(1000);
                    if (FindRunning() == null) { Log("Server stopped gracefully."); if (!restartInProgress) Notify("🔴 Palworld server stopped."); RefreshStatus(); return (true, "Stopped gracefully"); }
                }
                Log("Graceful shutdown didn't complete.");
            }
            catch (Exception ex)
            {
                Log("REST API failed: " + ex.Message);
            }
        }
        else Log("REST API not enabled in PalWorldSettings.ini (RESTAPIEnabled=False) — can't save gracefully.");

        if (remote)   // never burn a prompt on an unattended stop
        {
            // The stop flag is cleared again unless the server accepted the shutdown, so a server
            // that keeps running is still watched for crashes, and a slow shutdown is no crash.
            if (!accepted) stopRequested = false;
            RefreshStatus();
            return (false, "Graceful stop failed or REST API disabled; needs forcestop");
        }
        // Interactive path: this prompt appears both when the REST stop failed and when the server
        // accepted but has not yet exited.
        if (MessageBox.Show("Kill the server process now? Unsaved progress since last autosave may be lost.", "Force stop", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            try { FindRunning()?.Kill(true); Log("Process killed."); }
            catch (Exception ex) { Log("Kill failed: " + ex.Message); }
        }
        else if (!accepted) stopRequested = false;
        RefreshStatus();
        // Re-checks the process, because the kill may not have taken effect or may have failed.
        return (FindRunning() == null, FindRunning() == null ? "Stopped" : "Still running");
    }

    // ----------------------------------------------------------- pipe server
    private void PipeLoop()
    {
        // Serves one client at a time: the instance limit is 1, and each connection carries one
        // command line and one reply line before the stream is disposed and a fresh server
        // instance is created.
        while (true)
        {
            try
            {
                // The pipe ACL gives the current user full control and explicitly denies network
                // logons, so only local sessions of this user can connect.
                // It is built on Windows only: under Mono there is no Windows identity to build it
                // from, and the pipe opens without one.
                PipeSecurity? sec = null;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    sec = new PipeSecurity();
                    var mySid = WindowsIdentity.GetCurrent().User!;
                    sec.AddAccessRule(new PipeAccessRule(mySid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
                }
                using var server = new NamedPipeServerStream(
                    Program.PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.None,
                    0, 0,
                    sec);
                server.WaitForConnection();
                var rd = new StreamReader(server);
                var wr = new StreamWriter(server) { AutoFlush = true };
                // Commands are trimmed and lower-cased, so " Status " and "STATUS" both match
                // "status".
                var cmd = (rd.ReadLine() ?? "").Trim().ToLowerInvariant();
                string reply;
                // The pipe thread blocks here until the command finishes; the command itself runs
                // on the UI thread through HandleRemote.
                try { reply = HandleRemote(cmd).GetAwaiter().GetResult(); }
                catch (Exception ex) { reply = Reply(false, "Error: " + ex.Message); }
                wr.WriteLine(reply);
                // Waits for the client to read the reply before disposal closes the pipe. A client
                // that has already gone away is ignored.
                try { server.WaitForPipeDrain(); } catch { }
            }
            catch (Exception ex) when (ex is not ThreadAbortException) { Log("Pipe error: " + ex.Message); Thread.Sleep(1000); }
        }
    }

    private async Task<string> HandleRemote(string cmd)
    {
        // "show" is not logged because it is what a second launch of the program sends.
        if (cmd != "show") Log("[remote] " + cmd);
        // Invoke runs Dispatch on the UI thread, so its control access and awaits stay there, and
        // it returns the Task that this pipe-thread method then awaits.
        var (ok, msg) = await (Task<(bool ok, string msg)>)Invoke(() => Dispatch(cmd));
        // Reply is also built on the UI thread because it reads form state such as updating.
        return (string)Invoke(() => Reply(ok, msg));
    }

    private async Task<(bool ok, string msg)> Dispatch(string cmd)
    {
        switch (cmd)
        {
            case "show":
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                // Toggling TopMost on and off brings the window to the front without leaving it
                // always on top.
                Show(); Activate(); TopMost = true; TopMost = false;
                return (true, "Shown");
            case "status":
                // Only refreshes the display; the actual state reaches the caller through Reply.
                RefreshStatus();
                return (true, "OK");
            case "start":
                return await StartServer(false, true);
            case "stop":
                return await StopServer(true);
            case "forcestop":
                return ForceStop();
            case "restart":
            {
                // Uses the remote stop, which never kills. If the graceful stop fails, the restart
                // aborts and the server is left running.
                var (sok, smsg) = await StopServer(true);
                if (!sok) return (false, "Restart aborted: " + smsg);
                // Two seconds pass between the confirmed exit and the new launch.
                await Task.Delay(2000);
                var (ok, msg) = await StartServer(false, true);
                return (ok, "Restart: " + msg);
            }
            case "update":
                return await UpdateServer(true);
            case "save":
                return await SaveWorld();
            case "backup":
                return await RunBackup(true);
            default:
                return (false, "Unknown command. Use: status, start, stop, forcestop, restart, update, save, backup");
        }
    }

    private string Reply(bool ok, string msg)
    {
        var r = FindRunning();
        long? uptime = null, mem = null;
        if (r != null)
        {
            try { uptime = (long)(DateTime.Now - r.StartTime).TotalSeconds; } catch { }
            try { r.Refresh(); mem = r.WorkingSet64 / 1048576; } catch { }
        }
        // "Updating" takes precedence over Running and Stopped. A typical reply is
        // {"ok":true,"state":"Running","pid":1234,"uptime":3600,"ramMB":3072,"msg":"Started"},
        // with pid, uptime and ramMB null when no server is found.
        var state = updating ? "Updating" : (r != null ? "Running" : "Stopped");
        return JsonSerializer.Serialize(new { ok, state, pid = r?.Id, uptime, ramMB = mem, msg });
    }

    // -------------------------------------------------------- SteamCMD / update
    private async Task DownloadSteamCmd()
    {
        var dir = Path.Combine(BaseDir, "tools", "steamcmd");
        try
        {
            Directory.CreateDirectory(dir);
            var zip = Path.Combine(dir, "steamcmd.zip");
            Log("Downloading SteamCMD...");
            using (var http = new HttpClient())
                await File.WriteAllBytesAsync(zip, await http.GetByteArrayAsync("https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip"));
            // Extraction overwrites existing files, so downloading again refreshes the install in
            // place. The archive is deleted afterwards and the new path is saved.
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, dir, true);
            File.Delete(zip);
            tSteamCmd.Text = Path.Combine(dir, "steamcmd.exe");
            Apply(); SaveCfg();
            Log("SteamCMD ready: " + tSteamCmd.Text);
        }
        catch (Exception ex) { Log("Download failed: " + ex.Message); }
    }

    private async Task UpdateServer()
    {
        await UpdateServer(false);
    }

    private async Task<(bool ok, string msg)> UpdateServer(bool remote)
    {
        // Apply and SaveCfg run first so that steamcmd uses the on-screen path and folder.
        Apply(); SaveCfg();
        // Prevents a second steamcmd run while one is in progress, for example from a pipe command
        // during a manual update.
        if (updating) return (false, "Update already running");
        if (FindRunning() != null) { if (!remote) MessageBox.Show("Stop the server before updating."); return (false, "Stop the server before updating"); }
        if (!File.Exists(cfg.SteamCmdPath)) { if (!remote) MessageBox.Show("Set steamcmd.exe path or click Download SteamCMD."); return (false, "steamcmd.exe not set/found"); }
        // Set before launch so that RefreshStatus disables the buttons and ignores the server's
        // absence during the update.
        updating = true; RefreshStatus();
        int code = -1;
        try
        {
            // Installs into the server folder with an anonymous login and validates the files of
            // the given app. The folder is quoted so paths with spaces stay one argument.
            var psi = new ProcessStartInfo(cfg.SteamCmdPath, $"+force_install_dir \"{cfg.ServerFolder}\" +login anonymous +app_update 2394010 validate +quit")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(cfg.SteamCmdPath) };
            Log("Running: steamcmd " + psi.Arguments);
            using var p = Process.Start(psi)!;
            p.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log("[steamcmd] " + e.Data); };
            p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log("[steamcmd] " + e.Data); };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // Waiting asynchronously keeps the UI responsive while steamcmd output streams into
            // the log.
            await p.WaitForExitAsync();
            code = p.ExitCode;
            Log($"SteamCMD exited with code {p.ExitCode}.");
        }
        catch (Exception ex) { Log("Update failed: " + ex.Message); updating = false; RefreshStatus(); return (false, "Update failed: " + ex.Message); }
        updating = false; RefreshStatus();
        // Success means exit code 0.
        return (code == 0, "SteamCMD exit code " + code);
    }

    // ---------------------------------------------------------------- ini
    private static List<string> SplitOptions(string s)
    {
        // Splits on commas that are outside quotes and outside parentheses, keeping quotes and
        // parentheses in the pieces. For example, A=1,B="x,y",C=(P=1,Q=2) gives A=1, B="x,y" and
        // C=(P=1,Q=2). An empty piece between two commas is kept, but a trailing empty piece is
        // dropped.
        var list = new List<string>();
        var cur = new StringBuilder();
        bool q = false; int depth = 0;
        foreach (char c in s)
        {
            if (c == '"') q = !q;
            if (!q && c == '(') depth++;
            if (!q && c == ')') depth--;
            if (c == ',' && !q && depth == 0) { list.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }

    private Dictionary<string, string> ReadIni(out bool found)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        found = false;
        // Shared with LoadIni, which reads this list right after the call to rebuild rows in file
        // order.
        iniKeysOrder.Clear();
        try
        {
            if (!File.Exists(IniPath)) return d;
            // Only the first OptionSettings line is read; any later ones are ignored.
            var line = File.ReadAllLines(IniPath).FirstOrDefault(l => l.TrimStart().StartsWith("OptionSettings=", StringComparison.OrdinalIgnoreCase));
            if (line == null) return d;
            var opts = line[(line.IndexOf('=') + 1)..].Trim();
            // One outer parenthesis is removed from each end, so (A=1,B=2) becomes A=1,B=2.
            if (opts.StartsWith("(")) opts = opts[1..];
            if (opts.EndsWith(")")) opts = opts[..^1];
            foreach (var kv in SplitOptions(opts))
            {
                int eq = kv.IndexOf('=');
                // Skips pieces with no '=' and pieces that begin with '=', since they have no key.
                if (eq <= 0) continue;
                var key = kv[..eq].Trim();
                // Values stay raw, untrimmed and with their quotes, so a save round-trips them
                // unchanged. For a duplicate key the later value wins in the dictionary, but the
                // key is listed twice in the order list.
                d[key] = kv[(eq + 1)..];
                iniKeysOrder.Add(key);
            }
            // Found requires at least one parsed pair. Read errors are logged and whatever was
            // parsed up to that point is returned.
            found = d.Count > 0;
        }
        catch (Exception ex) { Log("INI read error: " + ex.Message); }
        return d;
    }

    private void LoadIni()
    {
        grid.Rows.Clear();
        var d = ReadIni(out bool found);
        if (!found) { lIni.Text = "PalWorldSettings.ini missing or empty: " + IniPath + "  — use 'Copy from Default'."; lIni.ForeColor = Color.Orange; return; }
        // Iterates a copy of the order list; a duplicated key produces one row per occurrence,
        // each showing the last value.
        foreach (var key in iniKeysOrder.ToList())
            grid.Rows.Add(key, d[key]);
        lIni.Text = $"{IniPath}  ({d.Count} settings)";
        lIni.ForeColor = Fg;
    }

    private void SaveIni()
    {
        // An empty grid is never written, so a failed or missing load cannot wipe the file's
        // settings.
        if (grid.Rows.Count == 0) { Log("Nothing to save."); return; }
        // Commits an edit still in progress so the cell's new text is included.
        grid.EndEdit();
        try
        {
            // Rebuilds the line from the grid rows in order with values written raw. Rows
            // (Difficulty, None) and (ServerName, "x") give
            // OptionSettings=(Difficulty=None,ServerName="x").
            string newLine = "OptionSettings=(" + string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}={r.Cells[1].Value}")) + ")";
            var lines = File.Exists(IniPath) ? File.ReadAllLines(IniPath).ToList() : new List<string>();
            // The .bak is overwritten on each save, so it holds only the previous version.
            if (File.Exists(IniPath)) File.Copy(IniPath, IniPath + ".bak", true);
            int idx = lines.FindIndex(l => l.TrimStart().StartsWith("OptionSettings=", StringComparison.OrdinalIgnoreCase));
            // Only the first OptionSettings line is replaced, and all other lines are kept as they
            // were.
            if (idx >= 0) lines[idx] = newLine;
            else
            {
                // Without an existing line, the section header is appended if absent, followed by
                // the settings line.
                if (!lines.Any(l => l.Trim() == "[/Script/Pal.PalGameWorldSettings]"))
                    lines.Add("[/Script/Pal.PalGameWorldSettings]");
                lines.Add(newLine);
            }
            File.WriteAllLines(IniPath, lines);
            Log("Saved PalWorldSettings.ini (backup: .bak). Restart server to apply.");
        }
        catch (Exception ex) { Log("INI save failed: " + ex.Message); }
    }

    private void CopyDefaultIni()
    {
        // Apply runs so the default file is looked up under the folder currently in the text box.
        Apply();
        var def = Path.Combine(cfg.ServerFolder, "DefaultPalWorldSettings.ini");
        if (!File.Exists(def)) { MessageBox.Show("Not found: " + def); return; }
        // Confirmation is asked only if the current file already yields parsed settings.
        ReadIni(out bool have);
        if (have && MessageBox.Show("PalWorldSettings.ini already has settings. Overwrite with defaults (a .bak is kept)?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IniPath)!);
            if (File.Exists(IniPath)) File.Copy(IniPath, IniPath + ".bak", true);
            // Lines starting with ';' are dropped as comments, and everything else is copied as
            // is.
            var lines = File.ReadAllLines(def).Where(l => !l.TrimStart().StartsWith(";")).ToList();
            File.WriteAllLines(IniPath, lines);
            Log("Copied DefaultPalWorldSettings.ini -> PalWorldSettings.ini");
            // Reloads the grid so it shows the copied defaults.
            LoadIni();
        }
        catch (Exception ex) { Log("Copy failed: " + ex.Message); }
    }
}
