/*
 * Entry point that either acts as a one-shot command-line client or runs the window as a single
 * instance per session. With --cmd it sends the next argument, or status, over the named pipe and
 * exits with 0 or 1 according to the reply's ok field. Otherwise a mutex decides whether to open
 * the form or ask the running instance to show itself.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PalManager;

internal static class Program
{
    /// <summary>
    /// MainForm.PipeLoop listens on this same name.
    /// </summary>
    public const string PipeName = "DiyPalManagerControl";

    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session.
    /// </summary>
    private const string MutexName = "Local\\DiyPalManagerSingleInstance";

    [STAThread]
    static int Main(string[] args)
    {
        // --cmd may appear anywhere and is matched ignoring case; when it is the last argument,
        // status is sent.
        var cmdIndex = Array.FindIndex(args, a => a.Equals("--cmd", StringComparison.OrdinalIgnoreCase));
        if (cmdIndex >= 0)
        {
            var cmd = cmdIndex + 1 < args.Length ? args[cmdIndex + 1] : "status";
            return Client(cmd);
        }

        // The mutex stays owned for the whole of Main through using; not having created it means
        // another instance in this session owns it.
        using var mutex = new Mutex(true, MutexName, out var created);
        if (!created)
        {
            // The reply is ignored; if the pipe does not connect within 3 seconds, this instance
            // simply exits.
            SendCmd("show", 3000);
            return 0;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        return 0;
    }

    /// <summary>
    /// Writes one line and reads one line back. Any failure, such as a connect timeout or a closed
    /// pipe, returns null.
    /// </summary>
    static string? SendCmd(string cmd, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            pipe.Connect(timeoutMs);
            var w = new StreamWriter(pipe) { AutoFlush = true };
            var r = new StreamReader(pipe);
            w.WriteLine(cmd);
            return r.ReadLine();
        }
        catch
        {
            return null;
        }
    }

    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    static int Client(string cmd)
    {
        // Passing -1 attaches to the parent process console so output reaches the calling shell.
        // Best effort: kernel32 is missing outside Windows (Mono), where the console is already ours.
        try { AttachConsole(-1); } catch { }
        // Mirrors the fields that MainForm.Reply emits, so callers can parse every outcome the
        // same way.
        const string FallbackJson = "{\"ok\":false,\"state\":\"unknown\",\"pid\":null,\"uptime\":null,\"ramMB\":null,\"msg\":\"PalManager not running\"}";
        var result = SendCmd(cmd, 3000) ?? FallbackJson;
        // The reply is also written to palmanager-reply.txt in the temp folder, overwriting it
        // each time; write failures are ignored.
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "palmanager-reply.txt"), result); } catch { }
        try { var o = Console.OpenStandardOutput(); var w = new StreamWriter(o) { AutoFlush = true }; w.WriteLine(result); } catch { }
        var ok = false;
        // Exit code 0 only when the reply parses and ok is true; the fallback JSON and malformed
        // replies give 1.
        try { using var doc = JsonDocument.Parse(result); ok = doc.RootElement.GetProperty("ok").GetBoolean(); } catch { }
        return ok ? 0 : 1;
    }
}
