using System.Text.Json;

namespace PalManager;

/// <summary>
/// Settings object with defaults for every field, so a new instance works before any saved values
/// are loaded.
/// </summary>
public class Config
{
    // ---- Automation ----
    public bool ScheduleEnabled { get; set; } = false;      // daily-time restart schedule
    public int RestartEveryHours { get; set; } = 0;         // 0 = off (legacy interval restart)
    public string DailyRestartTimes { get; set; } = "04:00"; // HH:mm,HH:mm
    /// <summary>
    /// Comma-separated seconds, largest first as given, e.g. "600,300,60,30".
    /// </summary>
    public string CountdownSeconds { get; set; } = "600,300,60,30";
    public bool AutoRestart { get; set; } = false;          // restart if it crashes
    /// <summary>
    /// Together with CrashLoopWindowMin this sets the crash limit: with 3 and 15, three crashes
    /// inside 15 minutes stop automatic restarts.
    /// </summary>
    public int CrashLoopMax { get; set; } = 3;              // give up after N crashes...
    public int CrashLoopWindowMin { get; set; } = 15;       // ...within this many minutes
    public bool BackupEnabled { get; set; } = false;
    public int BackupEveryMinutes { get; set; } = 60;
    /// <summary>
    /// Older backups beyond this count are the ones to drop.
    /// </summary>
    public int BackupKeep { get; set; } = 24;               // keep the N most recent
    public string BackupFolder { get; set; } = "";
    public bool DiscordEnabled { get; set; } = false;
    public string DiscordWebhook { get; set; } = "";
    public int PlayersRefreshSec { get; set; } = 15;        // 0 = off

    // ---- Server setup ----
    public string ServerFolder { get; set; } = "";   // path containing PalServer.exe
    public int GamePort { get; set; } = 8211;        // UDP, -port
    /// <summary>
    /// Defaults to the same value as GamePort.
    /// </summary>
    public int PublicPort { get; set; } = 8211;      // PublicPort= (for dedicated servers)
    public int QueryPort { get; set; } = 27017;
    public int MaxPlayers { get; set; } = 32;
    public bool PublicLobby { get; set; } = true;    // show in the Steam community list
    public string ExtraArgs { get; set; } = "";
    public string SteamCmdPath { get; set; } = "";   // path to steamcmd.exe (for workshop mods)
}
