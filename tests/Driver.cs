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
    private static readonly Queue<(string Button, Action<Form>? Fill)> answers = new();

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
        answers.Clear();
    }

    /// <summary>The next dialog that shows a button with this text gets <paramref name="fill"/>,
    /// then that button is clicked.</summary>
    internal static void Answer(string button, Action<Form>? fill = null) => answers.Enqueue((button, fill));

    /// <summary>Starts a real LibraryWindow on a UI thread of its own, runs the steps once it is
    /// shown, then closes it as the user would.</summary>
    internal static void Run(Func<LibraryWindow, Task> steps)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => AnswerOpenDialog();
            timer.Start();
            var window = new LibraryWindow();
            window.Shown += async (_, _) =>
            {
                try { await steps(window); } catch (Exception exception) { error = exception; }
                if (!window.IsDisposed) window.Close();
            };
            Application.Run(window);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(3))) throw new TimeoutException("The window did not close.");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static void AnswerOpenDialog()
    {
        if (answers.Count == 0) return;
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            if (!form.Visible || form is LibraryWindow || Find<Button>(form, answers.Peek().Button) is not { } button) continue;
            var (_, fill) = answers.Dequeue();
            var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            Seen.Add(message ?? string.Join("\n", All<Label>(form).Select(label => label.Text)));
            fill?.Invoke(form);
            // Clicked later, so a dialog that this click opens is answered by the next tick.
            form.BeginInvoke(new Action(button.PerformClick));
            return;
        }
    }

    internal static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T match ? new[] { match } : []).Concat(All<T>(child)));

    internal static T? Find<T>(Control root, string text) where T : Control => All<T>(root).FirstOrDefault(control => control.Text == text || control.AccessibleName == text);

    internal static void Click(Control root, string text) => (Find<Button>(root, text) ?? throw new Exception("No button " + text)).PerformClick();

    internal static async Task Until(Func<bool> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain.");
    }
}
