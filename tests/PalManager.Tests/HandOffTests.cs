using System.Diagnostics;
using System.Text;

namespace PalManager.Tests;

public class HandOffTests : IDisposable
{
    private readonly Process hook;
    private readonly List<string> got = new();
    private readonly string url;

    public HandOffTests()
    {
        var port = ServerTests.FreePort();
        url = $"https://localhost:{port}/api/webhooks/1/secret-token";
        var dll = Path.Combine(ServerTests.Repo, "stubs/DiscordWebhook/bin/Debug/net10.0/DiscordWebhook.dll");
        hook = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
        hook.OutputDataReceived += (_, e) => { if (e.Data != null) lock (got) got.Add(e.Data); };
        hook.BeginOutputReadLine();
        // The first line says it listens.
        Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count > 0; }, 20000));
    }

    private string[] Got() { lock (got) return got.Skip(1).ToArray(); }

    private bool Received(string alert) => Ui.WaitFor(() => Got().Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\[PalManager\] \[\d\d:\d\d\] ") && l.EndsWith(alert)));

    public void Dispose()
    {
        hook.Kill();
        ServerTests.KillServers();
    }

    [Fact]
    public void TestAlert_ReachesTheWebhook_AndAnUrlThatIsNotHttpsIsRefused()
    {
        var f = Ui.NewForm(c => { c.DiscordEnabled = true; c.DiscordWebhook = url; });
        Ui.Click(f, "Send test alert");
        Assert.True(Ui.WaitFor(() => Ui.Log(f).Contains("Discord test sent.")));
        Assert.True(Received("✅ PalManager v3 test alert."));

        Ui.On(() => Ui.Get<TextBox>(f, "tWebhook").Text = url.Replace("https:", "http:"));
        Ui.Click(f, "Send test alert");
        Assert.True(Ui.WaitFor(() => Ui.Log(f).Contains("Discord: webhook URL missing or invalid.") && Ui.Log(f).Contains("Discord test failed (check webhook URL).")));
        Assert.Single(Got());
        Assert.DoesNotContain("secret-token", Ui.Log(f));
    }

    [Fact]
    public void Alerts_OnStartCrashStopScheduleAndForceStop_AndNoneWhenOff()
    {
        var f = ServerTests.Installed(setup: c => { c.DiscordEnabled = true; c.DiscordWebhook = url; });
        ServerTests.Start(f);
        Assert.True(Received("🟢 Palworld server started."));
        ServerTests.Running(f)!.Kill();
        Assert.True(Received("💥 Palworld server stopped unexpectedly (auto-restart off)."));
        ServerTests.Start(f);
        Ui.Click(f, "■ Stop");
        Assert.True(Received("🔴 Palworld server stopped."));

        var alerts = Ui.Get<CheckBox>(f, "cDiscord");
        Ui.On(() => alerts.Checked = false);
        var sent = Got().Length;
        ServerTests.Start(f);
        Thread.Sleep(1000);
        Assert.Equal(sent, Got().Length);
        Ui.On(() => alerts.Checked = true);

        var due = DateTime.Now.AddMinutes(59).ToString("HH:mm");
        Ui.On(() => { Ui.Get<TextBox>(f, "tDaily").Text = due; Ui.Get<TextBox>(f, "tCountdown").Text = "3600"; Ui.Get<CheckBox>(f, "cSched").Checked = true; });
        Assert.True(Received($"🔁 Scheduled restart (daily {due}) at {due}."));
        Assert.Contains("Killed", ServerTests.Remote(f, "forcestop"));
        Assert.True(Received("🔴 Palworld server force-stopped."));
    }

    [Fact]
    public void OpenFolder_CreatesTheBackupFolderAndHandsItToExplorer()
    {
        var dir = Path.Combine(Ui.NewDir("open"), "backups");
        var f = Ui.NewForm(c => c.BackupFolder = dir);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(ServerTests.Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Ui.Click(f, "Open folder");
        Assert.True(Directory.Exists(dir));
        Assert.DoesNotContain("Open failed", Ui.Log(f));
    }
}
