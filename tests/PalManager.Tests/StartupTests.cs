using System.Diagnostics;
using System.Text.Json;

namespace PalManager.Tests;

public class StartupTests
{
    [Fact]
    public void Start_OpensSevenTabsAndLogsConfigPath()
    {
        var f = Ui.NewForm();
        var tabs = Ui.On(() => f.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(t => t.Text).ToArray());
        Assert.Equal(new[] { "Server", "Raw INI", "Players", "Performance", "Game Settings", "Scheduler & Backups", "Discord Alerts" }, tabs);
        Assert.Contains("PalManager 3.0.1 started. Config: " + Path.Combine(Ui.DataDir, "palmanager.json"), Ui.Log(f));
    }

    [Fact]
    public void SaveConfig_IsShownOnNextStart_AndPortWarningsFollowTheNumbers()
    {
        var f = Ui.NewForm();
        var extra = Ui.Get<TextBox>(f, "tExtra");
        var game = Ui.Get<NumericUpDown>(f, "nGame");
        var query = Ui.Get<NumericUpDown>(f, "nQuery");
        var warn = Ui.Get<Label>(f, "lWarn");
        Ui.On(() => { extra.Text = "-useperfthreads"; game.Value = 7780; });
        Assert.Contains("Game port 7780 is in ARK's range 7777-7790.", Ui.On(() => warn.Text));
        Ui.On(() => { game.Value = 27015; query.Value = 27015; });
        Assert.Equal("Query port 27015 is used by ARK (Steam query) — pick another (e.g. 27017).  Game port and query port must differ.", Ui.On(() => warn.Text));
        Ui.On(() => query.Value = 27020);
        Assert.Equal("", Ui.On(() => warn.Text));
        Ui.Click(f, "Save config");
        Assert.Contains("Config saved.", Ui.Log(f));

        var (saved, again) = Ui.On(() => (JsonSerializer.Deserialize<Config>(File.ReadAllText(Path.Combine(Ui.DataDir, "palmanager.json")))!, new MainForm()));
        Assert.Equal((27015, 27020, "-useperfthreads"), (saved.GamePort, saved.QueryPort, saved.ExtraArgs));
        Assert.Equal((27015m, 27020m, "-useperfthreads"), Ui.On(() => (Ui.Get<NumericUpDown>(again, "nGame").Value, Ui.Get<NumericUpDown>(again, "nQuery").Value, Ui.Get<TextBox>(again, "tExtra").Text)));
    }

    [Fact]
    public void FirstRun_ShowsDisclaimerThenFolderPicker_AndKeepsTheChosenFolder()
    {
        var chosen = Ui.NewDir("chosen");
        var seen = new List<string>();
        MainForm f;
        using (Ui.Answer("OK", chosen, seen))
            f = Ui.NewForm(c => c.ServerFolder = Path.Combine(Ui.Root, "missing"));
        Assert.Equal(2, seen.Count);
        Assert.StartsWith("PalManager is unofficial fan-made software.", seen[0]);
        Assert.Equal("Browse For Folder", seen[1]);
        Assert.Equal(chosen, Ui.On(() => Ui.Get<TextBox>(f, "tFolder").Text));
        Ui.Call(f, "SaveCfg");
        Assert.Equal(chosen, JsonSerializer.Deserialize<Config>(File.ReadAllText(Path.Combine(Ui.DataDir, "palmanager.json")))!.ServerFolder);
    }

    private static (int code, JsonElement reply) Cmd(string cmd)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PalManager.exe")}\" --cmd {cmd}") { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var line = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return (p.ExitCode, JsonDocument.Parse(line).RootElement);
    }

    [Fact]
    public void RemoteControl_AnswersStatusAndUnknown_AndFallsBackWithNoWindow()
    {
        var (code, reply) = Cmd("status");
        Assert.Equal(1, code);
        Assert.Equal("PalManager not running", reply.GetProperty("msg").GetString());
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("uptime").ValueKind);

        var f = Ui.NewForm();
        Ui.On(f.Show);
        (code, reply) = Cmd("status");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "ok", "state", "pid", "uptime", "ramMB", "msg" }, reply.EnumerateObject().Select(p => p.Name));
        Assert.Equal("Stopped", reply.GetProperty("state").GetString());

        (code, reply) = Cmd("bogus");
        Assert.Equal(1, code);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Unknown command. Use: status, start, stop, forcestop, restart, update, save, backup", reply.GetProperty("msg").GetString());
        Assert.True(Ui.WaitFor(() => Ui.Log(f).Contains("[remote] status") && Ui.Log(f).Contains("[remote] bogus")));
    }
}
