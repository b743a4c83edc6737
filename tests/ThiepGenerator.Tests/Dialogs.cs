using System.Reflection;

namespace ThiepGenerator.Tests;

// Answers the program's modal dialogs as a user would: a WinForms timer (which also ticks inside modal loops)
// posts each try to the message loop, where a user's click comes from; Mono's timer does not tick again while its
// own tick runs. Each step is tried on the topmost dialog and is used up once it returns true. A step is taken off
// while it runs: when its own click opens the next modal dialog, that dialog's loop goes on with the next step.
public sealed class Dialogs : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    private readonly List<Func<Form, bool>> _steps;
    private readonly HashSet<Form> _seen = new();
    /// <summary>
    /// Captured when constructed, so a Dialogs must be made on the UI thread inside the running
    /// message loop; each try is posted back to that loop.
    /// </summary>
    private readonly SynchronizationContext _context = SynchronizationContext.Current!;
    /// <summary>
    /// At most one try is waiting in the loop at a time; the flag clears as soon as that try
    /// starts.
    /// </summary>
    private bool _posted;
    /// <summary>
    /// MaxValue until the first dialog comes up, so the 10-second give-up below cannot fire before
    /// then.
    /// </summary>
    private DateTime _stuckSince = DateTime.MaxValue;

    // Caption and text of every dialog that came up, in order
    public List<string> Seen { get; } = new();

    public Dialogs(params Func<Form, bool>[] steps)
    {
        _steps = new List<Func<Form, bool>>(steps);
        _timer.Tick += Tick;
        _timer.Start();
    }

    public bool Done => _steps.Count == 0;

    public void Dispose() => _timer.Dispose();

    /// <summary>
    /// Mono's MessageBoxForm keeps its text in the private field msgbox_text; other forms fall back
    /// to the text of all their labels.
    /// </summary>
    public static string Text(Form form) =>
        form.Text + ": " + (form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form)
            ?? string.Join(" ", Ui.All<Label>(form).Select(l => l.Text)));

    // A MessageBox whose caption or text holds `part`, answered with `answer`
    public static Func<Form, bool> Message(string part, DialogResult answer = DialogResult.OK) =>
        f => f.GetType().Name == "MessageBoxForm" && Text(f).Contains(part) && Close(f, answer);

    // A colour dialog, given `color`
    public static Func<Form, bool> Colour(Color color) => f =>
    {
        if (Owner(f) is not ColorDialog dialog) return false;
        dialog.Color = color;
        f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
        return true;
    };

    // An open/save file dialog or a folder dialog, given `path`
    public static Func<Form, bool> File(string path) => f =>
    {
        var owner = Owner(f);
        if (owner is not (FileDialog or FolderBrowserDialog)) return false;
        if (owner is FolderBrowserDialog folder) folder.SelectedPath = path;
        else f.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
        f.Controls.OfType<Button>().First(b => b.Text is "Open" or "Save" or "OK").PerformClick();
        return true;
    };

    /// <summary>
    /// Mono shows a common dialog as a DialogForm whose private `owner` field is the dialog
    /// component; any other form gives null, so the file and colour steps pass it by.
    /// </summary>
    private static object? Owner(Form form) =>
        form.GetType().Name == "DialogForm" ? form.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form) : null;

    public static bool Close(Form form, DialogResult answer)
    {
        // Setting DialogResult ends the form's modal loop. Returns true so it can end a step's &&
        // chain.
        form.DialogResult = answer;
        return true;
    }

    private void Tick(object? sender, EventArgs e)
    {
        if (_posted) return;
        _posted = true;
        // A try that runs after the timer has stopped does nothing.
        _context.Post(_ => { _posted = false; if (_timer.Enabled) Answer(); }, null);
    }

    private void Answer()
    {
        // The last open, visible, modal form is taken as the topmost one.
        var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.IsDisposed);
        if (top == null) return;
        if (_seen.Add(top)) { Seen.Add(Text(top)); _stuckSince = DateTime.Now; }
        if (_steps.Count > 0)
        {
            var step = _steps[0];
            // Removed before it runs, so a modal loop opened by its own click answers with the
            // next step.
            _steps.RemoveAt(0);
            if (step(top)) { _stuckSince = DateTime.Now; return; }
            // Not this dialog: the step goes back to the front to wait for a later one.
            _steps.Insert(0, step);
        }
        // A dialog left unanswered for 10 s, counted from when it came up or the last step
        // answered, is closed so the test does not hang. LoadingForm is left alone because it
        // ignores Close until AllowClose is set.
        if (DateTime.Now - _stuckSince > TimeSpan.FromSeconds(10) && top is not LoadingForm)
        {
            Seen.Add("(không trả lời được) " + Text(top));
            top.Close();
        }
    }
}
