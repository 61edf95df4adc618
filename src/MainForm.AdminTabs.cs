/*
 * Builds the admin tabs for players, performance, typed game settings, scheduling with backups,
 * and Discord alerts, then drives them from two UI timers. Control values flow into the shared cfg
 * object through ApplyAdminTabs, and the 1-second tick reads cfg to poll players, fire daily or
 * uptime restarts, and start periodic save backups. Player lists, kicks, bans, broadcasts and
 * pre-restart saves all go through Rest, which talks to the server's local HTTP API on the port
 * read from the ini. The flags restartInProgress, backupRunning and crashLoopTripped are shared
 * across these paths, so no second restart or backup can start while one is running. The settings
 * editor keeps a snapshot of the values it loaded, so saving rewrites only the keys the user
 * actually changed inside the OptionSettings line.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace PalManager;

public partial class MainForm : Form
{
    /// <summary>
    /// One shared client for Discord webhook posts; the 10-second timeout caps how long a slow
    /// webhook can hold a pending send.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Guard flags shared by the timer, the buttons and the async tasks: one restart sequence and
    /// one backup at a time, and a crash-loop latch that only the reset button clears.
    /// </summary>
    private bool restartInProgress, crashLoopTripped, backupRunning;
    /// <summary>
    /// CPU sampling state: the previous total processor time, when it was read, and which process
    /// id it came from, so a changed id is never diffed against a different process.
    /// </summary>
    private TimeSpan lastCpu; private DateTime lastCpuAt; private int lastCpuPid;
    /// <summary>
    /// Crash timestamps inside the sliding window; entries older than CrashLoopWindowMin are pruned
    /// on every crash.
    /// </summary>
    private readonly List<DateTime> crashTimes = new();
    /// <summary>
    /// Starts at launch time, so the first automatic backup waits one full interval instead of
    /// running at startup.
    /// </summary>
    private DateTime lastBackup = DateTime.Now;
    /// <summary>
    /// Key (yyyyMMddHHmm) of the daily slot already triggered, so one slot fires once even though
    /// it stays due for many ticks.
    /// </summary>
    private string lastDailyFired = "";
    /// <summary>
    /// MinValue makes the first tick poll players at once.
    /// </summary>
    private DateTime lastPlayersPoll = DateTime.MinValue;

    private CheckBox cSched = null!, cBackup = null!, cDiscord = null!;
    private DataGridView pGrid = null!;
    private LineChart chart = null!;
    private TextBox tDaily = null!, tCountdown = null!, tBackupDir = null!, tWebhook = null!;
    private NumericUpDown nEveryH = null!, nLoopMax = null!, nLoopWin = null!, nBackupMin = null!, nBackupKeep = null!, nPlayersSec = null!;
    private TextBox tKickMsg = null!;
    private Label lSchedInfo = null!, lBackupInfo = null!, lPlayers = null!;

    /// <summary>
    /// Each tab gets a filling, auto-scrolling panel, and callers place their controls on that
    /// panel instead of on the tab.
    /// </summary>
    private Panel Page(TabControl tabs, string title)
    {
        var tp = new TabPage(title) { BackColor = Bg };
        tabs.TabPages.Add(tp);
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg };
        tp.Controls.Add(p);
        return p;
    }

    /// <summary>
    /// The handler is attached after Checked is set in the initializer, so building the box does
    /// not trigger a save; only user toggles push all values into cfg and persist them.
    /// </summary>
    private CheckBox C(Control p, string t, int x, int y, bool v)
    {
        var c = new CheckBox { Text = t, Left = x, Top = y, AutoSize = true, Checked = v, ForeColor = Fg };
        p.Controls.Add(c);
        c.CheckedChanged += (_, _) => { ApplyAdminTabs(); SaveCfg(); };
        return c;
    }
    /// <summary>
    /// The start value is clamped so an out-of-range stored config value cannot throw. Changes only
    /// copy into cfg without saving; they are persisted by the next save path.
    /// </summary>
    private NumericUpDown NV(Control p, int x, int y, int v, int min, int max)
    {
        var n = new NumericUpDown { Left = x, Top = y, Width = 80, Minimum = min, Maximum = max, Value = Math.Clamp(v, min, max), BackColor = Panel2, ForeColor = Fg };
        p.Controls.Add(n);
        n.ValueChanged += (_, _) => { ApplyAdminTabs(); };
        return n;
    }

    // ---------- admin tabs ----------
    private void BuildAdminTabs(TabControl tabs)
    {
        // Players
        var tp = Page(tabs, "Players");
        // Status line reused for the online count or the last REST error.
        lPlayers = new Label { Left = 12, Top = 10, Width = 1000, Height = 22, ForeColor = Fg };
        tp.Controls.Add(lPlayers);
        B(tp, "Refresh now", 12, 36, 110, async (_, _) => await RefreshPlayers());
        L(tp, "Auto-refresh (s):", 132, 40); nPlayersSec = NV(tp, 245, 38, cfg.PlayersRefreshSec, 5, 600);
        L(tp, "Kick/ban message:", 340, 40);
        tKickMsg = T(tp, 460, 38, 260, "You have been removed by an admin.");
        B(tp, "Kick selected", 730, 36, 110, async (_, _) => await KickBan(false));
        B(tp, "Ban selected", 848, 36, 110, async (_, _) => await KickBan(true));
        // One selectable row at a time, so KickBan always acts on a single player, and read-only
        // so the list always mirrors the last poll.
        pGrid = new DataGridView { Left = 12, Top = 76, Width = 1040, Height = 440, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Panel2, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false };
        pGrid.DefaultCellStyle.BackColor = Panel2; pGrid.DefaultCellStyle.ForeColor = Fg;
        pGrid.ColumnHeadersDefaultCellStyle.BackColor = Bg; pGrid.ColumnHeadersDefaultCellStyle.ForeColor = Fg;
        // Column names match the JSON property names, and RefreshPlayers and KickBan read cells by
        // these names.
        foreach (var (col, title) in new (string col, string title)[] { ("name", "Name"), ("accountName", "Account"), ("level", "Level"), ("ping", "Ping"), ("userId", "User ID"), ("playerId", "Player ID"), ("ip", "IP") })
            pGrid.Columns.Add(col, title);
        tp.Controls.Add(pGrid);

        // Performance
        var pp = Page(tabs, "Performance");
        chart = new LineChart { Left = 12, Top = 12, Width = 1040, Height = 480, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        pp.Controls.Add(chart);

        // Game Settings
        var ge = Page(tabs, "Game Settings");
        lEditor = new Label { Left = 12, Top = 8, Width = 1000, Height = 20, ForeColor = Color.Khaki, Text = "Changes are written to PalWorldSettings.ini and apply after the server restarts." };
        ge.Controls.Add(lEditor);
        B(ge, "Reload from ini", 12, 32, 130, (_, _) => LoadEditor());
        B(ge, "Save (timestamped backup)", 150, 32, 200, (_, _) => SaveEditor());
        editorPanel = new Panel { Left = 12, Top = 70, Width = 1050, Height = 460, AutoScroll = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, BackColor = Bg };
        ge.Controls.Add(editorPanel);
        // Creates one editor control per Defs entry and loads current values from the ini, so it
        // must run after editorPanel and lEditor exist.
        BuildEditorControls();

        // Scheduler
        var sc = Page(tabs, "Scheduler & Backups");
        cSched = C(sc, "Enable scheduled restarts", 12, 12, cfg.ScheduleEnabled);
        L(sc, "Daily times (HH:mm, comma-separated):", 12, 44); tDaily = T(sc, 270, 42, 200, cfg.DailyRestartTimes);
        L(sc, "and/or every N hours of uptime (0=off):", 490, 44); nEveryH = NV(sc, 740, 42, cfg.RestartEveryHours, 0, 168);
        L(sc, "Broadcast countdown (seconds before restart):", 12, 76); tCountdown = T(sc, 300, 74, 200, cfg.CountdownSeconds);
        // The restart is confirmed first, then runs the full countdown with broadcasts from now,
        // because no target time is passed.
        B(sc, "Restart now with countdown", 520, 70, 220, async (_, _) => { if (MessageBox.Show("Run the countdown and restart now?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes) await ScheduledRestart("manual countdown restart"); });
        lSchedInfo = new Label { Left = 12, Top = 106, Width = 1000, Height = 22, ForeColor = Color.Khaki };
        sc.Controls.Add(lSchedInfo);

        L(sc, "Crash-loop limit: stop auto-restarting after", 12, 146);
        nLoopMax = NV(sc, 290, 144, cfg.CrashLoopMax, 1, 50);
        L(sc, "crashes within (min):", 380, 146); nLoopWin = NV(sc, 520, 144, cfg.CrashLoopWindowMin, 1, 1440);
        // Clearing the history and the latch lets the next unexpected exit restart the server
        // again.
        B(sc, "Reset crash counter", 620, 140, 160, (_, _) => { crashTimes.Clear(); crashLoopTripped = false; Log("Crash counter reset."); });

        cBackup = C(sc, "Enable automatic save backups", 12, 196, cfg.BackupEnabled);
        L(sc, "Every (min):", 12, 228); nBackupMin = NV(sc, 100, 226, cfg.BackupEveryMinutes, 5, 1440);
        L(sc, "Keep last:", 200, 228); nBackupKeep = NV(sc, 270, 226, cfg.BackupKeep, 1, 1000);
        L(sc, "Backup folder:", 12, 262);
        tBackupDir = T(sc, 110, 260, 560, BackupDir);
        B(sc, "Browse...", 680, 258, 90, (_, _) =>
        {
            using var dlg = new FolderBrowserDialog() { SelectedPath = tBackupDir.Text };
            // The new folder is applied and saved immediately, so BackupDir points there for the
            // next backup.
            if (dlg.ShowDialog() == DialogResult.OK) { tBackupDir.Text = dlg.SelectedPath; ApplyAdminTabs(); SaveCfg(); }
        });
        B(sc, "Backup now", 780, 258, 110, async (_, _) => await RunBackup(false));
        // The folder is created first so the explorer launch has something to open even before the
        // first backup.
        B(sc, "Open folder", 898, 258, 110, (_, _) => { try { Directory.CreateDirectory(BackupDir); Process.Start("explorer.exe", BackupDir); } catch (Exception ex) { Log("Open failed: " + ex.Message); } });
        lBackupInfo = new Label { Left = 12, Top = 294, Width = 1000, Height = 22, ForeColor = Color.Khaki };
        sc.Controls.Add(lBackupInfo);

        B(sc, "Save config", 12, 330, 110, (_, _) => { Apply(); SaveCfg(); Log("Config saved."); });

        // Discord
        var di = Page(tabs, "Discord Alerts");
        cDiscord = C(di, "Send Discord alerts (start / stop / crash / scheduled restart)", 12, 12, cfg.DiscordEnabled);
        L(di, "Webhook URL:", 12, 46);
        tWebhook = T(di, 110, 44, 700, cfg.DiscordWebhook);
        // The webhook is masked by default, and the Show box toggles the masking.
        tWebhook.UseSystemPasswordChar = true;
        // The URL is committed on focus loss rather than per keystroke, so a half-typed URL is not
        // saved on every character.
        tWebhook.Leave += (_, _) => { ApplyAdminTabs(); SaveCfg(); };
        var cShow = new CheckBox { Text = "Show", Left = 820, Top = 46, AutoSize = true, ForeColor = Fg };
        cShow.CheckedChanged += (_, _) => tWebhook.UseSystemPasswordChar = !cShow.Checked;
        di.Controls.Add(cShow);
        // Values are applied and saved before the test so the alert uses the URL currently in the
        // box.
        B(di, "Send test alert", 12, 80, 140, async (_, _) => { ApplyAdminTabs(); SaveCfg(); bool ok = await SendDiscord("✅ PalManager v3 test alert."); Log(ok ? "Discord test sent." : "Discord test failed (check webhook URL)."); });
        L(di, "The webhook URL is stored in palmanager.json in your ElvoRio data folder. It is never written to the log.", 12, 124);
    }

    /// <summary>
    /// A blank or whitespace folder setting falls back to a "backups" folder under BaseDir.
    /// </summary>
    private string BackupDir => !string.IsNullOrWhiteSpace(cfg.BackupFolder) ? cfg.BackupFolder : Path.Combine(BaseDir, "backups");

    /// <summary>
    /// Folder zipped by RunBackup; it must exist or the backup is skipped.
    /// </summary>
    private string SaveGamesDir => Path.Combine(cfg.ServerFolder, "Pal", "Saved", "SaveGames");

    /// <summary>
    /// Copies every admin control into cfg. The null check covers calls made before BuildAdminTabs
    /// has created the controls. Text fields are trimmed, and numeric boxes are already
    /// range-limited by their Minimum and Maximum.
    /// </summary>
    private void ApplyAdminTabs()
    {
        if (cSched == null) return;
        cfg.ScheduleEnabled = cSched.Checked;
        cfg.DailyRestartTimes = tDaily.Text.Trim();
        cfg.RestartEveryHours = (int)nEveryH.Value;
        cfg.CountdownSeconds = tCountdown.Text.Trim();
        cfg.CrashLoopMax = (int)nLoopMax.Value;
        cfg.CrashLoopWindowMin = (int)nLoopWin.Value;
        cfg.BackupEnabled = cBackup.Checked;
        cfg.BackupEveryMinutes = (int)nBackupMin.Value;
        cfg.BackupKeep = (int)nBackupKeep.Value;
        cfg.BackupFolder = tBackupDir.Text.Trim();
        cfg.DiscordEnabled = cDiscord.Checked;
        cfg.DiscordWebhook = tWebhook.Text.Trim();
        cfg.PlayersRefreshSec = (int)nPlayersSec.Value;
    }

    /// <summary>
    /// Both are WinForms timers, so Tick1s and SamplePerf run on the UI thread and may update
    /// controls directly. The 1-second timer drives scheduling, backups and player polling; the
    /// 2-second timer drives the chart.
    /// </summary>
    private void StartTimers()
    {
        var t = new System.Windows.Forms.Timer { Interval = 1000 };
        t.Tick += async (_, _) => await Tick1s();
        t.Start();
        var st = new System.Windows.Forms.Timer { Interval = 2000 };
        st.Tick += (_, _) => SamplePerf();
        st.Start();
    }

    // ---------- REST API helpers ----------
    private bool RestEnabled(Dictionary<string, string> ini) =>
        ini.TryGetValue("RESTAPIEnabled", out var v) && v.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns (ok, body, message) instead of throwing, so callers can log or show msg directly.
    /// The ini is re-read on every call, so enable flag, password and port edits take effect
    /// without restarting the manager. A request is only attempted when the API is enabled and a
    /// server process is found. A method other than "GET" is sent as POST with the payload as JSON,
    /// or "{}" when there is none. A 401 gets its own message that points at the admin password.
    /// </summary>
    private async Task<(bool ok, string body, string msg)> Rest(string method, string path, object? payload = null)
    {
        var ini = ReadIni(out _);
        if (!RestEnabled(ini)) return (false, null, "REST API disabled (set RESTAPIEnabled=True and AdminPassword in PalWorldSettings.ini)");
        if (FindRunning() == null) return (false, null, "Server not running");
        try
        {
            using var http = RestClient(ini, out var port);
            var url = $"http://127.0.0.1:{port}/v1/api/{path}";
            HttpResponseMessage r = method == "GET"
                ? await http.GetAsync(url)
                : await http.PostAsync(url, new StringContent(payload == null ? "{}" : JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));
            var body = await r.Content.ReadAsStringAsync();
            if (r.StatusCode == HttpStatusCode.Unauthorized)
                return (false, body, "REST API: unauthorized (check AdminPassword)");
            // Any other non-2xx status is reported as "REST API HTTP <code>" with the body still
            // returned.
            return (r.IsSuccessStatusCode, body, r.IsSuccessStatusCode ? "OK" : $"REST API HTTP {(int)r.StatusCode}");
        }
        catch (TaskCanceledException) { return (false, null, "REST API timed out"); }
        catch (HttpRequestException) { return (false, null, "REST API unreachable (server starting, or wrong RESTAPIPort?)"); }
        catch (Exception ex) { return (false, null, "REST API error: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Broadcasts an in-game message through the announce endpoint and logs either the text or the
    /// REST failure reason.
    /// </summary>
    private async Task<bool> Announce(string msg)
    {
        var (ok, _, msg2) = await Rest("POST", "announce", new { message = msg });
        Log(ok ? "Broadcast: " + msg : "Broadcast failed: " + msg2);
        return ok;
    }

    // ---------- 1s timer: scheduler + backups + player poll ----------
    private async Task Tick1s()
    {
        try
        {
            // Local time is used because the daily restart slots are entered as local wall-clock
            // times.
            var now = DateTime.Now;

            // players auto-poll
            if (pGrid != null && (now - lastPlayersPoll).TotalSeconds >= cfg.PlayersRefreshSec)
            {
                lastPlayersPoll = now;
                await RefreshPlayers();
            }

            string sched = "Scheduled restarts disabled.";
            if (cfg.ScheduleEnabled)
            {
                var times = ParseTimes(cfg.DailyRestartTimes);
                var proc = FindRunning();
                var next = new List<string>();
                if (times.Count > 0)
                {
                    // Each daily time is placed on today's date, and a time whose minute has passed
                    // moves to tomorrow, so the earliest slot not yet over wins and a slot can still
                    // fire inside its own minute. With times 04:00 and 16:00 at 10:00, today's 04:00
                    // becomes tomorrow's and 16:00 today is chosen.
                    var due = times.Select(t => now.Date + t).Select(d => d.AddMinutes(1) <= now ? d.AddDays(1) : d).Min();
                    // maxWarn is the longest countdown step, so the restart starts early enough
                    // for every broadcast; with "300,60" it fires at 15:55 for a 16:00 slot. With
                    // no countdown it is 0, and the slot fires during its own minute.
                    int maxWarn = Countdown().DefaultIfEmpty(0).Max();
                    next.Add($"next daily restart {due:ddd HH:mm}");
                    var fireKey = due.ToString("yyyyMMddHHmm");
                    // The fire key stops a repeat for the same slot, and a missing server process
                    // means nothing fires.
                    if (!restartInProgress && proc != null && (due - now).TotalSeconds <= maxWarn && lastDailyFired != fireKey)
                    { lastDailyFired = fireKey; _ = ScheduledRestart($"daily {due:HH:mm}", due); }
                }
                if (cfg.RestartEveryHours > 0 && proc != null)
                {
                    // If the start time can't be read, "now" is used, which pushes the uptime
                    // restart a full interval away.
                    DateTime start; try { start = proc.StartTime; } catch { start = now; }
                    var due = start.AddHours(cfg.RestartEveryHours);
                    next.Add($"uptime restart at {due:ddd HH:mm}");
                    var maxWarn = Countdown().DefaultIfEmpty(0).Max();
                    // No fire key here: restartInProgress blocks repeats while the sequence runs,
                    // and the restarted process gets a new start time.
                    if (!restartInProgress && (due - now).TotalSeconds <= maxWarn)
                        _ = ScheduledRestart($"every {cfg.RestartEveryHours}h", due);
                }
                sched = next.Count > 0 ? "Scheduled: " + string.Join("; ", next) : "Scheduled restarts enabled — no valid times set (or server stopped).";
                if (restartInProgress) sched = "Restart sequence in progress...";
            }
            if (lSchedInfo != null) lSchedInfo.Text = sched + (crashLoopTripped ? "   ⚠ Crash-loop limit hit: auto-restart paused." : "");

            // lastBackup is advanced before launch so the next tick does not start a second backup
            // before backupRunning is set.
            if (cfg.BackupEnabled && !backupRunning && (now - lastBackup).TotalMinutes >= cfg.BackupEveryMinutes)
            { lastBackup = now; _ = RunBackup(false); }
            // The label is left alone while a backup runs, so "Backing up..." stays visible.
            if (lBackupInfo != null && !backupRunning) lBackupInfo.Text = cfg.BackupEnabled
                ? $"Next backup ~{lastBackup.AddMinutes(cfg.BackupEveryMinutes):HH:mm}. Folder: {BackupDir}" : "Automatic backups disabled.";
        }
        catch (Exception ex) { Log("Timer error: " + ex.Message); }
    }

    // ---------- scheduler ----------
    private static List<TimeSpan> ParseTimes(string s)
    {
        // Accepts "4:30" or "04:30" separated by commas, semicolons or spaces; entries that fail
        // to parse or reach 24 hours are dropped silently. For example, "04:00, 16:30;25:00,x"
        // yields 04:00 and 16:30.
        var list = new List<TimeSpan>();
        foreach (var part in (s ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (TimeSpan.TryParseExact(part.Trim(), new[] { "hh\\:mm", "h\\:mm" }, CultureInfo.InvariantCulture, out var t) && t.TotalHours < 24) list.Add(t);
        return list;
    }

    /// <summary>
    /// Parses the countdown list into distinct seconds from 1 to 3600, largest first, because
    /// ScheduledRestart announces in this order. For example, "60,300, 10,abc,5000,60" becomes
    /// [300, 60, 10].
    /// </summary>
    private List<int> Countdown() =>
        (cfg.CountdownSeconds ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(x => int.TryParse(x.Trim(), out var v) ? v : -1).Where(v => v > 0 && v <= 3600).Distinct().OrderByDescending(v => v).ToList();

    /// <summary>
    /// Whole minutes are spoken as minutes, anything else as seconds: 60 gives "1 minute", 120
    /// gives "2 minutes", 90 gives "90 seconds".
    /// </summary>
    private static string Human(int sec) => sec >= 60 && sec % 60 == 0 ? $"{sec / 60} minute{(sec == 60 ? "" : "s")}" : $"{sec} seconds";

    /// <summary>
    /// Runs the full restart: broadcast countdown, world save, graceful stop with force fallback,
    /// then start. With no target time, it restarts after the longest countdown step from now.
    /// </summary>
    private async Task ScheduledRestart(string reason, DateTime? at = null)
    {
        if (restartInProgress) return;
        if (FindRunning() == null) { Log("Scheduled restart skipped: server not running."); return; }
        // Set only after both early returns, so a skipped restart never leaves the flag stuck; the
        // finally block clears it on every later path.
        restartInProgress = true;
        try
        {
            var target = at ?? DateTime.Now.AddSeconds(Countdown().DefaultIfEmpty(0).Max());
            Log($"Scheduled restart ({reason}) at {target:HH:mm:ss}.");
            Notify($"🔁 Scheduled restart ({reason}) at {target:HH:mm}.");

            foreach (var sec in Countdown())
            {
                // Each step fires at target minus its seconds. Steps more than 2 s in the past are
                // skipped, so a late start does not announce "5 minutes" when one minute is left.
                var when = target.AddSeconds(-sec);
                if (when < DateTime.Now.AddSeconds(-2)) continue;   // already past
                while (DateTime.Now < when) await Task.Delay(500);
                // Checked before every broadcast so a server stopped by hand cancels the sequence
                // instead of being restarted.
                if (FindRunning() == null) { Log("Server stopped during countdown; aborting scheduled restart."); return; }
                await Announce($"Server restart in {Human(sec)}.");
            }
            while (DateTime.Now < target) await Task.Delay(500);

            await Announce("Server restarting now. Saving world...");
            // A failed save is only logged; the restart goes ahead.
            var saveRes = await SaveWorld();
            Log("Pre-restart save: " + saveRes.msg);

            var sOk = await StopServer(true);
            if (!sOk.ok) { Log("Graceful stop failed (" + sOk.msg + "); force-stopping."); ForceStop(); }
            // The pause gives the stopped process time to exit before the new start.
            await Task.Delay(3000);

            var (ok, msg) = await StartServer(true, true);
            Log("Scheduled restart: " + msg);
            Notify(ok ? "🟢 Scheduled restart complete." : "⚠ Scheduled restart: start failed — " + msg);
        }
        catch (Exception ex) { Log("Scheduled restart error: " + ex.Message); }
        finally { restartInProgress = false; }
    }

    // ---------- auto-restart on crash + crash-loop limit ----------
    private void OnUnexpectedExit()
    {
        // Auto-restart off means only a crash alert is sent; crash history is not recorded.
        Log("Server process exited unexpectedly (crash?).");
        if (!cfg.AutoRestart) { Notify("💥 Palworld server stopped unexpectedly (auto-restart off)."); return; }
        var now = DateTime.Now;
        crashTimes.Add(now);
        crashTimes.RemoveAll(t => (now - t).TotalMinutes > cfg.CrashLoopWindowMin);
        // The restart is refused once the window holds more than CrashLoopMax crashes. With a
        // limit of 3 in 10 minutes, the fourth crash inside 10 minutes trips the latch, and it
        // stays tripped until "Reset crash counter".
        if (crashLoopTripped || crashTimes.Count > cfg.CrashLoopMax)
        {
            crashLoopTripped = true;
            Log($"Crash-loop limit reached ({crashTimes.Count} crashes in {cfg.CrashLoopWindowMin} min). Not restarting.");
            Notify($"💥 Palworld server crashed {crashTimes.Count}× in {cfg.CrashLoopWindowMin} min — auto-restart paused. Check the server!");
            return;
        }
        Notify($"💥 Palworld server crashed — auto-restarting ({crashTimes.Count}/{cfg.CrashLoopMax}).");
        _ = RestartAfterCrash();
    }

    private async Task RestartAfterCrash()
    {
        // The short wait lets the crashed process fully go away; after it, a start only happens if
        // no server is running and no stop was requested.
        await Task.Delay(5000);
        if (FindRunning() == null && !stopRequested) await StartServer(true, false);
    }

    // ---------- performance sampling ----------
    private void SamplePerf()
    {
        try
        {
            var proc = FindRunning();
            // Resetting the pid means a restarted server starts with a fresh baseline.
            if (proc == null) { lastCpuPid = 0; return; }
            proc.Refresh();
            var cpu = proc.TotalProcessorTime;
            var now = DateTime.UtcNow;
            float cpuPct = 0;
            if (lastCpuPid == proc.Id)
                cpuPct = (float)((cpu - lastCpu).TotalMilliseconds / (now - lastCpuAt).TotalMilliseconds / Environment.ProcessorCount * 100);
            lastCpu = cpu; lastCpuAt = now;
            // The first sample for a process only primes the baseline and is not plotted, so the
            // chart never shows a diff against an unrelated process.
            bool first = lastCpuPid != proc.Id;
            lastCpuPid = proc.Id;
            // CPU is clamped to 0–100 and memory is the working set in MiB.
            if (!first) chart?.Add(Math.Clamp(cpuPct, 0, 100), proc.WorkingSet64 / 1048576f);
        }
        catch { }
    }

    // ---------- players / admin ----------
    private async Task RefreshPlayers()
    {
        var (ok, body, msg) = await Rest("GET", "players");
        // On REST failure the grid is cleared so stale players are not shown as online.
        if (!ok) { lPlayers.Text = "Players: " + msg; lPlayers.ForeColor = Color.Orange; pGrid.Rows.Clear(); return; }
        try
        {
            // The selected player's user id is remembered so the selection survives the grid
            // rebuild.
            var selectedUid = pGrid.CurrentRow?.Cells["userId"].Value as string;
            using var doc = JsonDocument.Parse(body!);
            var arr = doc.RootElement.GetProperty("players");
            pGrid.Rows.Clear();
            foreach (var p in arr.EnumerateArray())
            {
                // Ping is shown without its fraction, so "12.7" is shown as "12".
                int idx = pGrid.Rows.Add(JsonText(p, "name"), JsonText(p, "accountName"), JsonText(p, "level"),
                    JsonText(p, "ping").Split('.')[0], JsonText(p, "userId"), JsonText(p, "playerId"), JsonText(p, "ip"));
                if (selectedUid != null && JsonText(p, "userId") == selectedUid) pGrid.Rows[idx].Selected = true;
            }
            lPlayers.Text = $"Players online: {pGrid.Rows.Count}   (updated {DateTime.Now:HH:mm:ss})";
            lPlayers.ForeColor = Color.LimeGreen;
        }
        catch { lPlayers.Text = "Players: unexpected REST response"; lPlayers.ForeColor = Color.Orange; }
    }
    /// <summary>
    /// Returns string values unquoted, other JSON kinds as their raw text (numbers, for example),
    /// and "" for a missing property.
    /// </summary>
    internal static string JsonText(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    private async Task KickBan(bool ban)
    {
        // Falls back to the current row when nothing is highlighted.
        var row = pGrid.SelectedRows.Count > 0 ? pGrid.SelectedRows[0] : pGrid.CurrentRow;
        if (row == null) { MessageBox.Show("Select a player first."); return; }
        var name = row.Cells["name"].Value as string;
        var uid = row.Cells["userId"].Value as string;
        // The API call is keyed by user id, so a row without one cannot be acted on.
        if (string.IsNullOrEmpty(uid)) { MessageBox.Show("That player has no user ID."); return; }
        var verb = ban ? "BAN" : "Kick";
        if (MessageBox.Show($"{verb} player \"{name}\" ({uid})?", "Confirm " + verb.ToLower(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        var (ok, _, msg) = await Rest("POST", ban ? "ban" : "kick", new { userid = uid, message = tKickMsg.Text });
        Log(ok ? verb + " " + name + ": done." : $"{verb} {name} failed: {msg}");
        if (!ok) MessageBox.Show(verb + " failed: " + msg);
        // Refreshes in both cases so a kicked player disappears and a failed action shows the
        // current list.
        await RefreshPlayers();
    }

    // ---------- backups ----------
    private async Task<(bool ok, string msg)> RunBackup(bool remote)
    {
        if (backupRunning) return (false, "Backup already running");
        // Current control values are pulled first so a manual backup uses the folder and keep
        // count shown on screen.
        ApplyAdminTabs();
        var src = SaveGamesDir; var dir = BackupDir; var keep = cfg.BackupKeep;
        if (!Directory.Exists(src)) { Log("Backup skipped: SaveGames folder not found: " + src); return (false, "SaveGames folder not found"); }
        backupRunning = true;
        if (lBackupInfo != null) lBackupInfo.Text = "Backing up...";
        try
        {
            if (FindRunning() != null)
            {
                var (sok, smsg) = await SaveWorld();
                Log(sok ? "Pre-backup REST save OK." : "Pre-backup save skipped: " + smsg);
                // After a successful save, waiting briefly gives the save files time to settle
                // before they are zipped.
                if (sok) await Task.Delay(3000);
            }
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var zip = Path.Combine(dir, $"palworld-save-{stamp}.zip");
            // Zipping and pruning run on a worker thread so the UI timer stays responsive; the
            // result is the number of files added.
            var count = await Task.Run(() =>
            {
                Directory.CreateDirectory(dir);
                int n = 0;
                // Stream to a .tmp, flush, then atomic rename — never leave a corrupt palworld-save-*.zip.
                using (var fs = new FileStream(zip + ".tmp", FileMode.Create))
                using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
                    foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            // The share flags let files the running server holds open still be
                            // read; a file that can't be opened is skipped and left out of the
                            // count.
                            using var rd = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                            // Entry names are relative to SaveGames with forward slashes, so the
                            // archive mirrors the folder tree.
                            using var ws = archive.CreateEntry(Path.GetRelativePath(src, f).Replace('\\', '/'), CompressionLevel.Optimal).Open();
                            rd.CopyTo(ws); n++;
                        }
                        catch { /* file mid-write; skip */ }
                    }
                File.Move(zip + ".tmp", zip, true);
                // Timestamped names sort in time order, so descending order puts the newest first
                // and everything past the keep count is deleted. Max(1, keep) always keeps the
                // newest backup; with keep 5 and 7 zips, the two oldest are removed.
                foreach (var old in new DirectoryInfo(dir).GetFiles("palworld-save-*.zip").OrderByDescending(x => x.Name).Skip(Math.Max(1, keep)))
                    try { old.Delete(); } catch { }
                return n;
            });
            // The size is reported in MiB from the renamed zip.
            var size = new FileInfo(zip).Length / 1024.0 / 1024.0;
            Log($"Backup created: {Path.GetFileName(zip)} ({count} files, {size:0.0} MB).");
            lastBackup = DateTime.Now;
            return (true, "Backup " + Path.GetFileName(zip));
        }
        catch (Exception ex) { Log("Backup failed: " + ex.Message); return (false, "Backup failed: " + ex.Message); }
        finally { backupRunning = false; }
    }

    // ---------- Discord ----------
    private void Notify(string msg)
    {
        // Alerts are sent without awaiting and only when enabled with a webhook set.
        if (!cfg.DiscordEnabled || string.IsNullOrWhiteSpace(cfg.DiscordWebhook)) return;
        _ = SendDiscord(msg);
    }

    private async Task<bool> SendDiscord(string msg)
    {
        var url = cfg.DiscordWebhook;
        // Only absolute https URLs are accepted; anything else is logged and returns false without
        // a request.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https")
        {
            Log("Discord: webhook URL missing or invalid."); return false;
        }
        try
        {
            // Each message is prefixed with the local HH:mm so delayed alerts still show when the
            // event happened.
            var payload = JsonSerializer.Serialize(new { content = $"[{DateTime.Now:HH:mm}] {msg}", username = "PalManager" });
            var res = await Http.PostAsync(u, new StringContent(payload, Encoding.UTF8, "application/json"));
            if (!res.IsSuccessStatusCode) Log($"Discord alert failed: HTTP {(int)res.StatusCode}.");
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Never log the exception message — it can echo the webhook URL.
            Log("Discord alert failed: " + ex.GetType().Name + ".");
            return false;
        }
    }
    // ---------- game settings editor (typed) ----------

    private static readonly SettingDef[] Defs =
    {
        new("Difficulty", "Difficulty", "enum", 0,0, new[]{"None","Casual","Normal","Hard"}, false),
        new("DeathPenalty", "Death penalty", "enum", 0,0, new[]{"None","Item","ItemAndEquipment","All"}, false),
        new("ExpRate", "EXP rate", "float", 0.1,20, null, false),
        new("PalCaptureRate", "Pal capture rate", "float", 0.5,5, null, false),
        new("PalSpawnNumRate", "Pal spawn rate", "float", 0.5,3, null, false),
        new("DayTimeSpeedRate", "Day speed", "float", 0.1,5, null, false),
        new("NightTimeSpeedRate", "Night speed", "float", 0.1,5, null, false),
        new("PalDamageRateAttack", "Pal damage dealt", "float", 0.1,5, null, false),
        new("PalDamageRateDefense", "Pal damage taken", "float", 0.1,5, null, false),
        new("PlayerDamageRateAttack", "Player damage dealt", "float", 0.1,5, null, false),
        new("PlayerDamageRateDefense", "Player damage taken", "float", 0.1,5, null, false),
        new("PlayerStomachDecreaceRate", "Player hunger rate", "float", 0.1,5, null, false),
        new("PlayerStaminaDecreaceRate", "Player stamina drain", "float", 0.1,5, null, false),
        new("PlayerAutoHPRegeneRate", "Player HP regen", "float", 0.1,5, null, false),
        new("PalStomachDecreaceRate", "Pal hunger rate", "float", 0.1,5, null, false),
        new("CollectionDropRate", "Gathering drop rate", "float", 0.5,5, null, false),
        new("EnemyDropItemRate", "Enemy drop rate", "float", 0.5,5, null, false),
        new("WorkSpeedRate", "Work speed", "float", 0.1,5, null, false),
        new("BuildObjectDamageRate", "Structure damage", "float", 0,5, null, false),
        new("PalEggDefaultHatchingTime", "Egg hatch time (h)", "float", 0,240, null, false),
        new("BaseCampWorkerMaxNum", "Base worker max", "int", 1,50, null, false),
        new("GuildPlayerMaxNum", "Guild max players", "int", 1,100, null, false),
        new("bIsPvP", "PvP", "bool", 0,0, null, false),
        new("bEnablePlayerToPlayerDamage", "Player-to-player damage", "bool", 0,0, null, false),
        new("bEnableFriendlyFire", "Friendly fire", "bool", 0,0, null, false),
        new("bEnableInvaderEnemy", "Raids (invaders)", "bool", 0,0, null, false),
        new("bEnableFastTravel", "Fast travel", "bool", 0,0, null, false),
        new("bIsStartLocationSelectByMap", "Choose start location", "bool", 0,0, null, false),
        new("ServerName", "Server name", "string", 0,0, null, false),
        new("ServerDescription", "Server description", "string", 0,0, null, false),
        new("ServerPassword", "Server password", "string", 0,0, null, true),
        new("AdminPassword", "Admin password (REST)", "string", 0,0, null, true),
        new("RESTAPIEnabled", "REST API enabled (needed for graceful stop/players)", "bool", 0,0, null, false),
        new("RESTAPIPort", "REST API port", "int", 1,65535, null, false),
    };

    /// <summary>
    /// The editor state is held per ini key: a getter and a setter for each control, plus
    /// editorLoaded, the values the getters returned right after the last load. All three use
    /// case-insensitive keys to match ini key casing.
    /// </summary>
    private Panel editorPanel = null!;
    private readonly Dictionary<string, Func<string>> editorGetters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Action<string>> editorSetters = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> editorLoaded = new(StringComparer.OrdinalIgnoreCase);
    private Label lEditor = null!;

    private void BuildEditorControls()
    {
        // Controls fill two columns at x 0 and 520, and y advances by 34 only after the right
        // column is filled.
        int col = 0, y = 4;
        foreach (var def in Defs)
        {
            int x = col == 0 ? 0 : 520;
            var lbl = new Label { Text = def.Label, Left = x, Top = y + 4, Width = 200, ForeColor = Fg };
            editorPanel.Controls.Add(lbl);
            new ToolTip().SetToolTip(lbl, def.Key);

            switch (def.Kind)
            {
                case "float": case "int":
                {
                    bool isF = def.Kind == "float";
                    // The trackbar only holds integers, so floats are scaled by 100: an EXP range
                    // of 0.1–20 becomes 10–2000 on the slider, with two decimals in the numeric
                    // box.
                    int scale = isF ? 100 : 1;
                    var tb = new TrackBar { Left = x + 200, Top = y, Width = 200,
                        Minimum = (int)(def.Min * scale), Maximum = (int)(def.Max * scale),
                        TickStyle = TickStyle.None, AutoSize = false, Height = 28 };
                    var nu = new NumericUpDown { Left = x + 405, Top = y + 2, Width = 85, DecimalPlaces = isF ? 2 : 0,
                        Increment = isF ? 0.05m : 1, Minimum = (decimal)def.Min, Maximum = (decimal)def.Max,
                        BackColor = Panel2, ForeColor = Fg };
                    // The sync flag stops the two controls from updating each other in an endless
                    // loop when either changes.
                    bool sync = false;
                    tb.ValueChanged += (_, _) => { if (sync) return; sync = true; nu.Value = Math.Clamp((decimal)tb.Value / scale, nu.Minimum, nu.Maximum); sync = false; };
                    nu.ValueChanged += (_, _) => { if (sync) return; sync = true; tb.Value = Math.Clamp((int)Math.Round(nu.Value * scale), tb.Minimum, tb.Maximum); sync = false; };
                    editorPanel.Controls.Add(tb); editorPanel.Controls.Add(nu);
                    // Floats are written with six invariant-culture decimals, so 1.5 becomes
                    // "1.500000"; ints are written as plain invariant integers.
                    editorGetters[def.Key] = () => isF ? ((double)nu.Value).ToString("0.000000", CultureInfo.InvariantCulture) : ((int)nu.Value).ToString(CultureInfo.InvariantCulture);
                    // Unparsable text leaves the control unchanged, and out-of-range values are
                    // clamped to the defined limits.
                    editorSetters[def.Key] = (v) => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) nu.Value = Math.Clamp((decimal)d, nu.Minimum, nu.Maximum); };
                    break;
                }
                case "bool":
                {
                    var cb = new CheckBox { Left = x + 200, Top = y + 4, AutoSize = true, ForeColor = Fg };
                    editorPanel.Controls.Add(cb);
                    editorGetters[def.Key] = () => cb.Checked ? "True" : "False";
                    // Anything other than "True", ignoring case, unchecks the box.
                    editorSetters[def.Key] = (v) => cb.Checked = v.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                    break;
                }
                case "enum":
                {
                    var dd = new ComboBox { Left = x + 200, Top = y + 2, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = Fg };
                    dd.Items.AddRange(def.Options!);
                    dd.SelectedIndex = 0;
                    editorPanel.Controls.Add(dd);
                    editorGetters[def.Key] = () => dd.SelectedItem as string;
                    // Quotes are stripped, and an unknown value is added to the list so it is kept
                    // on save instead of becoming the first option.
                    editorSetters[def.Key] = (v) => { v = v.Trim().Trim('"'); if (!dd.Items.Contains(v)) dd.Items.Add(v); dd.SelectedItem = v; };
                    break;
                }
                default:
                {
                    var t = new TextBox { Left = x + 200, Top = y + 2, Width = 290, BackColor = Panel2, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = def.Secret };
                    editorPanel.Controls.Add(t);
                    // String values are written quoted, with quotes and line breaks removed, so
                    // the OptionSettings line cannot be broken by them.
                    editorGetters[def.Key] = () => "\"" + t.Text.Replace("\"", "").Replace("\r", "").Replace("\n", "") + "\"";
                    // One pair of surrounding quotes is stripped, so the box shows the bare text.
                    editorSetters[def.Key] = (v) => { v = v.Trim(); if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') v = v[1..^1]; t.Text = v; };
                    break;
                }
            }
            if (col == 1) y += 34;
            col ^= 1;
        }
        LoadEditor();
    }

    private void LoadEditor()
    {
        var ini = ReadIni(out bool found);
        // The snapshot is reset first, so a missing file leaves no stale baseline.
        editorLoaded = new(StringComparer.OrdinalIgnoreCase);
        if (!found)
        {
            lEditor.Text = "PalWorldSettings.ini missing/empty — use Raw INI tab → 'Copy from Default' first.";
            lEditor.ForeColor = Color.Orange;
            return;
        }
        foreach (var def in Defs)
            if (ini.TryGetValue(def.Key, out var v))
            {
                // A key absent from the ini keeps its control's current value, and a bad value is
                // ignored for that control only.
                try { editorSetters[def.Key](v); } catch { }
            }
        // Captured through the getters, not from the raw ini text, so SaveEditor compares like
        // with like and formatting differences such as "1.5" vs "1.500000" do not count as
        // changes.
        foreach (var def in Defs) editorLoaded[def.Key] = editorGetters[def.Key]();
        lEditor.Text = "Loaded. Changes are written to PalWorldSettings.ini and apply after the server restarts.";
        lEditor.ForeColor = Color.Khaki;
    }

    private void SaveEditor()
    {
        try
        {
            // The settings ini must exist, because the edit rewrites its OptionSettings line and
            // never creates the file.
            if (!File.Exists(IniPath)) { MessageBox.Show("PalWorldSettings.ini not found. Use Raw INI → Copy from Default first."); return; }
            var lines = File.ReadAllLines(IniPath).ToList();
            int idx = lines.FindIndex(l => l.TrimStart().StartsWith("OptionSettings=", StringComparison.OrdinalIgnoreCase));
            if (idx < 0) { MessageBox.Show("No OptionSettings=(...) line found in PalWorldSettings.ini."); return; }
            var orig = lines[idx];
            var opts = orig[(orig.IndexOf('=') + 1)..].Trim();
            // Only a value wrapped in parentheses is edited; otherwise the file is left untouched.
            if (!opts.StartsWith("(") || !opts.EndsWith(")")) { MessageBox.Show("OptionSettings line is malformed; not modifying it."); return; }
            var parts = SplitOptions(opts[1..^1]);
            // keys runs parallel to parts; entries without "=" get a null key so they never match
            // and stay as they are.
            var keys = parts.Select(p => { int e = p.IndexOf('='); return e > 0 ? p[..e].Trim() : null; }).ToList();

            int changed = 0;
            foreach (var def in Defs)
            {
                var cur = editorGetters[def.Key]();
                // Only keys whose value differs from the loaded snapshot are written. An existing
                // entry is replaced in place, and a missing one is appended. Untouched keys keep
                // their original text.
                if (!editorLoaded.TryGetValue(def.Key, out var prev) || prev != cur)
                {
                    int e = keys.FindIndex(k => string.Equals(k, def.Key, StringComparison.OrdinalIgnoreCase));
                    if (e >= 0) parts[e] = def.Key + "=" + cur;
                    else { parts.Add(def.Key + "=" + cur); keys.Add(def.Key); }
                    changed++;
                }
            }
            if (changed == 0) { Log("Game settings: no changes."); return; }

            // A timestamped copy of the old file is made before anything is written.
            var bak = IniPath + $".{DateTime.Now:yyyyMMdd-HHmmss}.bak";
            File.Copy(IniPath, bak, true);
            lines[idx] = "OptionSettings=(" + string.Join(",", parts) + ")";
            var tmp = IniPath + ".tmp";
            // Writing to a .tmp file and then moving it over the original means a failed write
            // leaves the old file in place.
            File.WriteAllLines(tmp, lines);
            File.Move(tmp, IniPath, true);
            Log($"Game settings saved ({changed} changed). Backup: {Path.GetFileName(bak)}. Restart the server to apply.");
            lEditor.Text = $"Saved {changed} change(s). Restart the server to apply.";
            lEditor.ForeColor = Color.LimeGreen;
            // Reloading rebuilds the snapshot from the saved file, so the next save compares
            // against what is now on disk.
            LoadEditor();
            LoadIni();
        }
        catch (Exception ex) { Log("Game settings save failed: " + ex.Message); }
    }
}
