/*
 * Drives the settings tabs of a real MainForm through the Ui helper and checks the results on
 * disk, in grid cells and in control values. Each test builds a fresh form over a new server
 * folder, so files written by one test never reach another. The raw ini test walks through load,
 * copying the defaults and saving. The game settings test checks that the typed editors write the
 * OptionSettings line under another culture and leave untouched keys alone. The scheduler test
 * saves the config and reads it back through a second MainForm.
 */
using System.Globalization;

namespace PalManager.Tests;

public class SettingsTests
{
    /// <summary>
    /// Reads one column's formatted text for every row on the UI thread; FormattedValue is what the
    /// user sees, so a masked password reads as dots rather than its stored value.
    /// </summary>
    private static string[] Rows(DataGridView g, int col) => Ui.On(() => g.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[col].FormattedValue}").ToArray());

    [Fact]
    public void RawIni_LoadsInFileOrderMasked_SavesWithBak_AndCopiesTheDefaults()
    {
        var f = Ui.NewForm();
        var (ini, folder) = (ServerTests.Ini(f), ServerTests.Folder(f));
        var (grid, label) = (Ui.Get<DataGridView>(f, "grid"), Ui.Get<Label>(f, "lIni"));
        var seen = new List<string>();
        // Loading before any ini exists must put a warning in the label instead of throwing.
        Ui.Click(f, "Load");
        Assert.StartsWith("PalWorldSettings.ini missing or empty: ", Ui.On(() => label.Text));
        // With no defaults file, the copy reports the full missing path in a single message box,
        // answered OK.
        using (Ui.Answer("OK", seen: seen)) Ui.Click(f, "Copy from DefaultPalWorldSettings.ini");
        Assert.Equal(new[] { "Not found: " + Path.Combine(folder, "DefaultPalWorldSettings.ini") }, seen);

        // The defaults hold a comment, a quoted value with a comma and parentheses, a nested group
        // and a trailing comma, so settings must be split only on top-level commas.
        File.WriteAllLines(Path.Combine(folder, "DefaultPalWorldSettings.ini"), new[] { "; sample", "[/Script/Pal.PalGameWorldSettings]", "OptionSettings=(ServerName=\"A, (B)\",adminpassword=\"s\",Nested=(x=1,y=2),ExpRate=1.000000,)" });
        Ui.Click(f, "Copy from DefaultPalWorldSettings.ini");
        Assert.DoesNotContain("; sample", File.ReadAllText(ini));
        Assert.Equal(new[] { "ServerName", "adminpassword", "Nested", "ExpRate" }, Rows(grid, 0));
        // Keys keep file order and case, and the password value "s" is shown as four dots.
        Assert.Equal(new[] { "\"A, (B)\"", "••••", "(x=1,y=2)", "1.000000" }, Rows(grid, 1));
        Assert.Equal($"{ini}  (4 settings)", Ui.On(() => label.Text));
        // The password cell must also be masked while it is being edited, not only when displayed.
        var editor = Ui.On(() => { grid.CurrentCell = grid.Rows[1].Cells[1]; grid.BeginEdit(true); return grid.EditingControl as TextBox; });
        Assert.True(Ui.On(() => editor!.UseSystemPasswordChar));
        // The edit is cancelled so the password cell stays unchanged, and then ExpRate is changed
        // directly in the grid.
        Ui.On(() => { grid.CancelEdit(); grid.EndEdit(); grid.Rows[3].Cells[1].Value = "2.000000"; });

        // With only a comment left in the ini, saving must keep that comment, add the section
        // header and the OptionSettings line, drop the trailing comma and write the real password.
        File.WriteAllText(ini, "; header-less\n");
        Ui.Click(f, "Save (with .bak)");
        Assert.Equal(new[] { "; header-less", "[/Script/Pal.PalGameWorldSettings]", "OptionSettings=(ServerName=\"A, (B)\",adminpassword=\"s\",Nested=(x=1,y=2),ExpRate=2.000000)" }, File.ReadAllLines(ini));
        // The .bak holds the file exactly as it was before the save, including its \n line ending.
        Assert.Equal("; header-less\n", File.ReadAllText(ini + ".bak"));

        seen.Clear();
        // The ini now has settings, so the copy asks before overwriting; answering No keeps the
        // edited ExpRate.
        using (Ui.Answer("No", seen: seen)) Ui.Click(f, "Copy from DefaultPalWorldSettings.ini");
        Assert.Equal(new[] { "PalWorldSettings.ini already has settings. Overwrite with defaults (a .bak is kept)?" }, seen);
        Assert.Contains("ExpRate=2.000000", File.ReadAllText(ini));
    }

    [Fact]
    public void GameSettings_ReloadSetsTypedControls_AndSaveWritesOnlyChangedKeys()
    {
        var f = Ui.NewForm();
        var ini = ServerTests.Ini(f);
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // A single line with no section header: the OptionSettings line must be found on its own,
        // and unknown keys such as Other must survive a save.
        File.WriteAllText(ini, "OptionSettings=(Difficulty=Custom,ExpRate=2.500000,bIsPvP=True,ServerName=\"My Server\",AdminPassword=\"pw\",Other=(a,b),BaseCampWorkerMaxNum=99)");
        Ui.Click(f, "Reload from ini");
        var get = Ui.Get<Dictionary<string, Func<string>>>(f, "editorGetters");
        // The editor shows 50 for a file value of 99, yet the saved line below still has 99,
        // because only changed keys are written.
        Assert.Equal(new[] { "Custom", "2.500000", "True", "\"My Server\"", "50" }, Ui.On(() => new[] { "Difficulty", "ExpRate", "bIsPvP", "ServerName", "BaseCampWorkerMaxNum" }.Select(k => get[k]()).ToArray()));
        var panel = Ui.Get<Panel>(f, "editorPanel");
        // Finds the control n places after the one with this text in the panel's child order, so
        // each editor is expected right after its label.
        Control After(string label, int n) => Ui.On(() => panel.Controls[panel.Controls.IndexOf(panel.Controls.Cast<Control>().First(c => c.Text == label)) + n]);
        var (slider, number, password) = ((TrackBar)After("EXP rate", 1), (NumericUpDown)After("EXP rate", 2), (TextBox)After("Admin password (REST)", 1));
        // The slider holds the rate times 100: 2.5 gives 250, and moving it to 325 sets the number
        // box to 3.25.
        Assert.Equal(250, Ui.On(() => slider.Value));
        Assert.True(Ui.On(() => password.UseSystemPasswordChar));
        Ui.On(() => slider.Value = 325);
        Assert.Equal(3.25m, Ui.On(() => number.Value));

        // The typed quotes are dropped on save ("New one"), and the German culture, whose decimal
        // comma would give 3,250000, must not reach the file.
        Ui.On(() => { After("Server name", 1).Text = "New \"one\""; Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"); });
        // The culture is restored in finally because every test shares this UI thread.
        try { Ui.Click(f, "Save (timestamped backup)"); }
        finally { Ui.On(() => Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture); }
        Assert.Contains("OptionSettings=(Difficulty=Custom,ExpRate=3.250000,bIsPvP=True,ServerName=\"New one\",AdminPassword=\"pw\",Other=(a,b),BaseCampWorkerMaxNum=99)", File.ReadAllText(ini));
        // Exactly one backup, named with an eight-digit date and a six-digit time.
        Assert.Matches(@"PalWorldSettings\.ini\.\d{8}-\d{6}\.bak$", Assert.Single(Directory.GetFiles(Path.GetDirectoryName(ini)!, "*.bak")));
        // Saving also refreshes the raw grid with the new rate.
        Assert.Contains("3.250000", Rows(Ui.Get<DataGridView>(f, "grid"), 1));
        // A second save with nothing edited only logs that there were no changes.
        Ui.Click(f, "Save (timestamped backup)");
        Assert.EndsWith("Game settings: no changes.\r\n", Ui.Log(f));

        // An OptionSettings value without parentheses is reported as malformed in a message box.
        File.WriteAllText(ini, "OptionSettings=Difficulty=Hard");
        var seen = new List<string>();
        using (Ui.Answer("OK", seen: seen)) Ui.Click(f, "Save (timestamped backup)");
        Assert.Equal("OptionSettings line is malformed; not modifying it.", seen.Single());
    }

    [Fact]
    public void SchedulerSettings_ShowInTheScheduleLine_AndAreKeptAcrossARestart()
    {
        var f = Ui.NewForm();
        Ui.On(() =>
        {
            // Mixes out-of-range and garbage entries with comma, semicolon and space separators;
            // only 4:30 and 23:59 count for the schedule.
            Ui.Get<TextBox>(f, "tDaily").Text = "25:00, 4:30;bad 23:59";
            // Only 600, 60 and 30 come back, in descending order: abc, 7200 and 0 are left out.
            Ui.Get<TextBox>(f, "tCountdown").Text = "30,600,abc,7200,60,0";
            Ui.Get<NumericUpDown>(f, "nLoopMax").Value = 5;
            Ui.Get<NumericUpDown>(f, "nBackupKeep").Value = 7;
            Ui.Get<TextBox>(f, "tWebhook").Text = "https://localhost/api/webhooks/1/x";
            Ui.Get<CheckBox>(f, "cSched").Checked = true;
        });
        Ui.Click(f, "Save config");
        var now = DateTime.Now;
        // Each valid time today is moved to tomorrow once it is at least a minute past, and the
        // earliest wins; at 10:00, 4:30 moves to tomorrow, so 23:59 today is due.
        var due = new[] { new TimeSpan(4, 30, 0), new TimeSpan(23, 59, 0) }.Select(t => now.Date + t).Select(d => d.AddMinutes(1) <= now ? d.AddDays(1) : d).Min();
        Assert.True(Ui.WaitFor(() => Ui.Get<Label>(f, "lSchedInfo").Text == $"Scheduled: next daily restart {due:ddd HH:mm}"));
        Assert.Equal(new List<int> { 600, 60, 30 }, Ui.Call(f, "Countdown"));

        // A second MainForm rereads the saved config, which must hold the text as typed, not the
        // filtered values.
        var again = Ui.On(() => Ui.Get<Config>(new MainForm(), "cfg"));
        Assert.Equal(("25:00, 4:30;bad 23:59", "30,600,abc,7200,60,0", 5, 7, "https://localhost/api/webhooks/1/x", true),
            (again.DailyRestartTimes, again.CountdownSeconds, again.CrashLoopMax, again.BackupKeep, again.DiscordWebhook, again.ScheduleEnabled));
    }
}
