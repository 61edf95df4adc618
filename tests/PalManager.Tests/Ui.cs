/*
 * Gives the tests a single background STA thread running a Windows Forms message loop, and routes
 * control access through it with Invoke. The static constructor first points XDG_DATA_HOME at a
 * temporary root, so MainForm finds its json config in DataDir. Parallel test runs are turned off
 * because every test shares that folder and thread. Private fields and methods are reached by
 * reflection, buttons are clicked by calling OnClick, and modal boxes are answered by a timer that
 * polls the open forms.
 */
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PalManager.Tests;

/// <summary>One Windows Forms thread for the run; the data folder is set before MainForm reads it.</summary>
internal static class Ui
{
    /// <summary>
    /// A new root for each run, so leftover files from earlier runs never show up.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "palmanager-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string DataDir = Path.Combine(Root, "data", "ElvoRio");
    /// <summary>
    /// Its handle lives on the UI thread; Invoke through it runs code there and rethrows any
    /// exception to the caller.
    /// </summary>
    private static readonly Control marshal;
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Directory.CreateDirectory(DataDir);
        Control? c = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            // An empty handler stops exceptions on this thread from bringing up the default error
            // dialog.
            Application.ThreadException += (_, _) => { };
            // Not a field of Ui: this thread must not touch Ui before its static constructor ends.
            c = new Control();
            // Reading Handle creates the window on this thread, which Invoke needs.
            _ = c.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Blocks until the handle exists, so marshal is never used before then.
        ready.Wait();
        marshal = c!;
    }

    public static T On<T>(Func<T> f) => (T)marshal.Invoke(f);
    public static void On(Action a) => marshal.Invoke(a);

    public static string NewDir(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;

    public static MainForm NewForm(Action<Config>? setup = null)
    {
        // Fresh server and backup folders for each form, changed by setup before the config is
        // written.
        var cfg = new Config { ServerFolder = NewDir("server"), BackupFolder = NewDir("backups") };
        setup?.Invoke(cfg);
        // On the UI thread, so no other form's save comes between.
        return On(() =>
        {
            File.WriteAllText(Path.Combine(DataDir, "palmanager.json"), JsonSerializer.Serialize(cfg));
            var f = new MainForm();
            // Creates the window handle without showing the form.
            _ = f.Handle;
            return f;
        });
    }

    /// <summary>
    /// A missing field gives null for reference types, which Answer relies on.
    /// </summary>
    public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any)?.GetValue(o)!;

    public static object? Call(object o, string method, params object?[] args)
    {
        // Picks the first method with this name and argument count, so overloads with the same
        // count are not told apart.
        var m = o.GetType().GetMethods(Any).First(x => x.Name == method && x.GetParameters().Length == args.Length);
        var r = On(() => m.Invoke(o, args));
        // The task is waited on from the test thread rather than inside On, so work posted back to
        // the UI thread can still run; it waits up to 120 seconds, then reads Result by
        // reflection.
        if (r is not Task task) return r;
        task.Wait(TimeSpan.FromSeconds(120));
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    // Not PerformClick: that needs a shown form.
    public static void Click(Control root, string text) => On(() =>
    {
        // Walks every nested control depth first.
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        // Clicks the first button with exactly this text, and throws if there is none.
        typeof(Button).GetMethod("OnClick", Any)!.Invoke(All(root).OfType<Button>().First(b => b.Text == text), new object[] { EventArgs.Empty });
    });

    // Until disposed: notes each box's message (else title) and clicks the button.
    public static IDisposable Answer(string button, string? folder = null, List<string>? seen = null)
    {
        // A Windows Forms timer created on the UI thread ticks there, even while a modal box runs
        // its own loop.
        var t = On(() => new System.Windows.Forms.Timer { Interval = 200 });
        t.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
            {
                // Boxes with a msgbox_text field report that text, and other dialogs report their
                // title.
                seen?.Add(Get<string>(box, "msgbox_text") ?? box.Text);
                // A folder picker's form holds the dialog in owner, and the path is set before the
                // button is clicked.
                if (Get<object>(box, "owner") is FolderBrowserDialog picker) picker.SelectedPath = folder;
                Click(box, button);
            }
        };
        On(t.Start);
        // Disposing stops the timer, so later boxes are left alone.
        return new Stopper(() => On(t.Dispose));
    }

    private sealed class Stopper(Action stop) : IDisposable { public void Dispose() => stop(); }

    public static string Log(MainForm f) => On(() => Get<TextBox>(f, "log").Text);

    /// <summary>
    /// Checks the condition on the UI thread every 100 ms until it holds or the time runs out.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 20)
    {
        for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(100))
            if (On(condition)) return true;
        return false;
    }
}
