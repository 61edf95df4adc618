/*
 * Checks what MainForm does when it starts, how it keeps user choices, and how the executable's
 * command-line remote control replies. Saved config is read back either by deserializing the json
 * file in the shared data folder or by opening a second MainForm. The remote test runs
 * PalManager.exe under mono with --cmd and compares its exit code and one-line JSON reply, first
 * with no form shown and then with one.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PalManager.Tests;

public class StartupTests
{
    private static Config Saved() => JsonSerializer.Deserialize<Config>(File.ReadAllText(Path.Combine(Ui.DataDir, "palmanager.json")))!;

    [Fact]
    public void FirstRun_ShowsDisclaimerThenFolderPicker_AndKeepsTheChosenFolder()
    {
        var (chosen, seen) = (Ui.NewDir("chosen"), new List<string>());
        MainForm f;
        // The configured server folder does not exist, so the first start shows the disclaimer and
        // then a folder picker; Answer clicks OK on both and hands the chosen folder to the
        // picker.
        using (Ui.Answer("OK", chosen, seen)) f = Ui.NewForm(c => c.ServerFolder = Path.Combine(Ui.Root, "missing"));
        Assert.StartsWith("PalManager is unofficial fan-made software.", seen[0]);
        Assert.Equal("Browse For Folder", seen[1]);
        // Saving proves that the chosen folder has replaced the missing one in the config.
        Ui.Call(f, "SaveCfg");
        Assert.Equal(chosen, Saved().ServerFolder);
    }

    [Fact]
    public void Start_OpensSevenTabs_SaveConfigIsShownOnNextStart_AndPortWarningsFollowTheNumbers()
    {
        var f = Ui.NewForm();
        Assert.Equal(new[] { "Server", "Raw INI", "Players", "Performance", "Game Settings", "Scheduler & Backups", "Discord Alerts" },
            Ui.On(() => f.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(t => t.Text).ToArray()));
        Assert.Contains("PalManager 3.0.1 started. Config: " + Path.Combine(Ui.DataDir, "palmanager.json"), Ui.Log(f));
        var chart = Ui.Get<Control>(f, "chart");
        Assert.True(Ui.On(() => chart.Parent!.Parent!.ClientRectangle.Contains(chart.Bounds)), "The Performance chart fits its page.");
        var (game, query, warn) = (Ui.Get<NumericUpDown>(f, "nGame"), Ui.Get<NumericUpDown>(f, "nQuery"), Ui.Get<Label>(f, "lWarn"));
        // 7780 lies within 7777-7790, so only the range warning shows.
        Ui.On(() => game.Value = 7780);
        Assert.Equal("Game port 7780 is in ARK's range 7777-7790.", Ui.On(() => warn.Text));
        Ui.On(() => { game.Value = 27015; query.Value = 27015; });
        // When both ports sit on 27015, both warnings are shown, joined by two spaces.
        Assert.Equal("Query port 27015 is used by ARK (Steam query) — pick another (e.g. 27017).  Game port and query port must differ.", Ui.On(() => warn.Text));
        Ui.On(() => { query.Value = 27020; Ui.Get<TextBox>(f, "tExtra").Text = "-x"; });
        // Distinct ports that avoid the flagged values leave the label empty.
        Assert.Equal("", Ui.On(() => warn.Text));
        Ui.Click(f, "Save config");
        var again = Ui.On(() => new MainForm());
        Assert.Equal((27015m, 27020m, "-x"), Ui.On(() => (Ui.Get<NumericUpDown>(again, "nGame").Value, Ui.Get<NumericUpDown>(again, "nQuery").Value, Ui.Get<TextBox>(again, "tExtra").Text)));
    }

    /// <summary>
    /// Runs the built exe under mono and reads all of standard output before waiting, so a full
    /// pipe cannot stall the child; returns the exit code and the trimmed reply.
    /// </summary>
    private static (int code, string reply) Cmd(string cmd)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PalManager.exe");
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --cmd {cmd}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var reply = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return (p.ExitCode, reply);
    }

    [Fact]
    public void RemoteControl_AnswersStatusAndUnknown_AndFallsBackWithNoWindow()
    {
        // With no form shown, the command answers by itself with exit code 1 and state unknown.
        Assert.Equal((1, "{\"ok\":false,\"state\":\"unknown\",\"pid\":null,\"uptime\":null,\"ramMB\":null,\"msg\":\"PalManager not running\"}"), Cmd("status"));
        var f = Ui.NewForm();
        // Once the form is shown, replies carry its state: status gives exit code 0, and an
        // unknown command gives 1 with the usage list.
        Ui.On(f.Show);
        Assert.Equal((0, "{\"ok\":true,\"state\":\"Stopped\",\"pid\":null,\"uptime\":null,\"ramMB\":null,\"msg\":\"OK\"}"), Cmd("status"));
        Assert.Equal((1, "{\"ok\":false,\"state\":\"Stopped\",\"pid\":null,\"uptime\":null,\"ramMB\":null,\"msg\":\"Unknown command. Use: status, start, stop, forcestop, restart, update, save, backup\"}"), Cmd("bogus"));
        // Each remote command is logged on the form as [remote] plus its name, possibly after the
        // reply arrives, hence the wait.
        Assert.True(Ui.WaitFor(() => Ui.Log(f).Contains("[remote] status") && Ui.Log(f).Contains("[remote] bogus")));
    }
}
