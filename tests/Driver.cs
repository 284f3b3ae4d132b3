using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorviDex.Tests;

/// <summary>Drives a real LibraryWindow as a user would: clicks buttons by their text and answers
/// the dialogs and message boxes it opens while they are open.</summary>
internal static class Driver
{
    internal static readonly string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hearth");
    internal static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    // What each answered dialog said: its message, or the text of its labels.
    internal static readonly List<string> Seen = new();
    private static readonly ConcurrentQueue<(string? Button, Action<Form>? Fill)> answers = new();

    internal static string Said => string.Join("\n", Seen);

    /// <summary>An empty state folder; a welcomed user sees no welcome dialog, and automatic updates
    /// stay off unless asked for.</summary>
    internal static void Reset(bool welcomed = true, bool automatic = false)
    {
        if (Directory.Exists(State)) Directory.Delete(State, true);
        Directory.CreateDirectory(State);
        if (welcomed) File.WriteAllText(Path.Combine(State, "ui-state.json"), "{\"lastWelcomeVersion\":\"0.8.0\"}");
        File.WriteAllText(Path.Combine(State, "windows-updates.json"), "{\"automatic\":" + (automatic ? "true" : "false") + "}");
        Seen.Clear();
        while (answers.TryDequeue(out _)) { }
    }

    /// <summary>The next dialog that shows a button with this text gets <paramref name="fill"/>,
    /// then that button is clicked; with no button text, the next dialog is closed.</summary>
    internal static void Answer(string? button, Action<Form>? fill = null) => answers.Enqueue((button, fill));

    // One UI thread for the whole run, as in the program: Mono posts every await's continuation to
    // the thread that made the first control.
    private static readonly Control ui = StartUi();

    private static Control StartUi()
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            _ = control.Handle;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => AnswerOpenDialog();
            timer.Start();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    /// <summary>Opens a real LibraryWindow, runs the steps once it is shown, then closes it as the
    /// user would.</summary>
    internal static void Run(Action<LibraryWindow> steps)
    {
        Exception? error = null;
        using var closed = new ManualResetEventSlim();
        ui.BeginInvoke(new Action(() =>
        {
            var window = new LibraryWindow();
            window.FormClosed += (_, _) => closed.Set();
            window.Shown += (_, _) =>
            {
                try { steps(window); } catch (Exception exception) { error = exception; }
                if (!window.IsDisposed) window.Close();
            };
            window.Show();
        }));
        if (!closed.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("The window did not close; seen: " + Said);
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static void AnswerOpenDialog()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            if (!answers.TryPeek(out var answer)) return;
            var (text, fill) = answer;
            var button = text == null ? null : Find<Button>(form, text);
            if (!form.Visible || !form.Modal || (text != null && button == null)) continue;
            answers.TryDequeue(out _);
            var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            Seen.Add(message ?? string.Join("\n", All<Label>(form).Select(label => label.Text)));
            fill?.Invoke(form);
            // Clicked later, so a dialog that this click opens is answered by the next tick.
            form.BeginInvoke(button == null ? form.Close : new Action(button.PerformClick));
            return;
        }
    }

    /// <summary>Chooses a folder in Mono's folder dialog, a form of its own whose folder tree
    /// knows the dialog.</summary>
    internal static Action<Form> Pick(string path) => form =>
    {
        var tree = All<TreeView>(form).Single();
        ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tree)).SelectedPath = path;
    };

    internal static Dictionary<string, object> Config() => WindowsUpdates.Decode(File.ReadAllText(Path.Combine(State, "config.json")));

    internal static string[] List(Dictionary<string, object> source, string key) => ((object[])source[key]).Select(Convert.ToString).ToArray();

    internal static bool Answering()
    {
        try { new WebClient().DownloadString("http://127.0.0.1:19473/api/auth/mode"); return true; }
        catch (WebException) { return false; }
    }

    internal static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T match ? new[] { match } : []).Concat(All<T>(child)));

    internal static T? Find<T>(Control root, string text) where T : Control => All<T>(root).FirstOrDefault(control => control.Text == text || control.AccessibleName == text);

    internal static void Click(Control root, string text) => (Find<Button>(root, text) ?? throw new Exception("No button " + text)).PerformClick();

    /// <summary>Waits on the UI thread, which goes on handling the window's messages.</summary>
    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(50))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain.");
            Application.DoEvents();
        }
    }
}
