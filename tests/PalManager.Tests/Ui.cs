using System.Reflection;
using System.Text.Json;
using PalManager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PalManager.Tests;

/// <summary>
/// One Windows Forms thread for the whole run, with the data folder (XDG_DATA_HOME) set before
/// MainForm reads it. Forms are built and driven on that thread, as the program does.
/// </summary>
internal static class Ui
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "palmanager-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string DataDir = Path.Combine(Root, "data", "ElvoRio");
    public static readonly List<Exception> Errors = new();
    private static readonly Control marshal;

    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Directory.CreateDirectory(DataDir);
        Control? c = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            Application.ThreadException += (_, e) => Errors.Add(e.Exception);
            // A box that no test answers would block its test for good: after 5 to 10 s it is
            // closed and noted, so the test fails instead of hanging.
            var watchdog = new System.Windows.Forms.Timer { Interval = 5000 };
            var open = new List<Form>();
            watchdog.Tick += (_, _) =>
            {
                var now = Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList();
                foreach (var box in now.Intersect(open)) { Errors.Add(new Exception("Unanswered box: " + box.Text)); box.Close(); }
                open = now;
            };
            watchdog.Start();
            c = new Control();
            c.CreateControl();
            _ = c.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        marshal = c!;
    }

    public static T On<T>(Func<T> f) => (T)marshal.Invoke(f);
    public static void On(Action a) => marshal.Invoke(a);

    public static string NewDir(string name)
    {
        var d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Writes palmanager.json (a fresh, existing server folder unless set) and builds the form.</summary>
    public static MainForm NewForm(Action<Config>? setup = null)
    {
        var cfg = new Config { ServerFolder = NewDir("server"), BackupFolder = NewDir("backups") };
        setup?.Invoke(cfg);
        // Written on the UI thread, so no other form's save comes between the file and the form.
        return On(() =>
        {
            File.WriteAllText(Path.Combine(DataDir, "palmanager.json"), JsonSerializer.Serialize(cfg));
            var f = new MainForm();
            _ = f.Handle;
            return f;
        });
    }

    public static T Get<T>(object o, string field)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
            if (t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly) is { } fi)
                return (T)fi.GetValue(o)!;
        return default!;
    }

    /// <summary>Calls a private method of the form on the UI thread and, for a Task, waits for it.</summary>
    public static object? Call(object o, string method, params object?[] args)
    {
        var m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length);
        var r = On(() => m.Invoke(o, args));
        if (r is Task task)
        {
            task.Wait(TimeSpan.FromSeconds(120));
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }
        return r;
    }

    /// <summary>Finds a control of the form by its text, as a user would, on any tab.</summary>
    public static T Find<T>(Control root, string text) where T : Control =>
        On(() => All(root).OfType<T>().First(c => c.Text == text));

    /// <summary>Raises a button's Click (PerformClick does nothing on a form that is not shown).</summary>
    public static void Click(Control root, string text)
    {
        var b = Find<Button>(root, text);
        On(() => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(b, new object[] { EventArgs.Empty }));
    }

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>Until disposed, clicks <paramref name="button"/> on each modal box that opens, as a
    /// user would; a folder picker gets <paramref name="folder"/> first. Each box's message (else its
    /// title) goes to <paramref name="seen"/>.</summary>
    public static IDisposable Answer(string button, string? folder = null, List<string>? seen = null)
    {
        var t = On(() => new System.Windows.Forms.Timer { Interval = 200 });
        t.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
            {
                seen?.Add(Get<string>(box, "msgbox_text") ?? box.Text);
                if (Get<object>(box, "owner") is FolderBrowserDialog picker) picker.SelectedPath = folder;
                Click(box, button);
            }
        };
        On(t.Start);
        return new Stopper(() => On(t.Dispose));
    }

    private sealed class Stopper(Action stop) : IDisposable { public void Dispose() => stop(); }

    public static string Log(MainForm f) => On(() => Get<TextBox>(f, "log").Text);

    public static bool WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            if (On(condition)) return true;
            Thread.Sleep(100);
        }
        return false;
    }
}
