/*
 * Test bodies are queued here and run one at a time on the thread, and Run blocks its caller until
 * the body ends. Awaits in program code then resume on that same thread.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ThiepGenerator.Tests;

// Runs test bodies on one STA thread with a WinForms message loop, as the program's own UI thread,
// and reaches the program's private controls and handlers by name.
public static class Ui
{
    /// <summary>
    /// Filled by Run and drained only by the STA thread.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    static Ui()
    {
        var thread = new Thread(() =>
        {
            // Installing this context is what sends the program's await continuations back to this
            // thread, where WaitFor's DoEvents runs them.
            try { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }
            catch (Exception e)
            {
                // No test can run without this thread (no display, for one): end the run at once with the reason
                Console.Error.WriteLine(e);
                Environment.Exit(1);
            }
            // Blocks between items and runs them in the order they were added. IsBackground lets
            // the process exit while it waits.
            foreach (var action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Must not be called from inside a body, because the one thread would then wait on work queued
    /// behind itself.
    /// </summary>
    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        // Rethrows the body's exception with its original stack, so the test fails at the real
        // line.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        // The condition is checked before any pumping, so one that is already true returns at
        // once. Otherwise it polls about every 20 ms until the deadline.
        while (!condition())
        {
            if (DateTime.Now > until) throw new TimeoutException("Chờ quá lâu");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Pump(int milliseconds)
    {
        var until = DateTime.Now.AddMilliseconds(milliseconds);
        WaitFor(() => DateTime.Now > until);
    }

    /// <summary>
    /// Field walks base types, because GetField with NonPublic does not return a base class's
    /// private fields.
    /// </summary>
    public static T Get<T>(object target, string name) => (T)Field(target.GetType(), name).GetValue(target)!;

    public static void Set(object target, string name, object? value) => Field(target.GetType(), name).SetValue(target, value);

    public static object? Call(object target, string name, params object?[] args)
    {
        // The first method found with a matching name and argument count wins, searching the most
        // derived type first; for example, OnClick with EventArgs resolves to Control's protected
        // method.
        for (var type = target.GetType(); type != null; type = type.BaseType)
            foreach (var m in type.GetMethods(Members))
                if (m.Name == name && m.GetParameters().Length == args.Length)
                    try { return m.Invoke(target, args); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
        throw new MissingMethodException(target.GetType().Name, name);
    }

    public static void Click(object target, string buttonField) => Get<Button>(target, buttonField).PerformClick();

    /// <summary>
    /// Depth-first, with each control yielded before its children. The root itself is left out.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Enumerable.Empty<T>()).Concat(All<T>(c)));

    public static T Find<T>(Control root, string text) where T : Control => All<T>(root).First(c => c.Text == text);

    public static MainForm OpenMain()
    {
        var main = new MainForm();
        main.Show();
        // Gives Shown handlers and the first async work time to run before the caller inspects the
        // window.
        Pump(300);
        return main;
    }

    public static TabControl Tabs(MainForm main) => main.Controls.OfType<TabControl>().Single();

    public static void Select(MainForm main, string tabText)
    {
        var tabs = Tabs(main);
        // First throws if no tab has exactly this text.
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(t => t.Text == tabText);
    }

    private static FieldInfo Field(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetField(name, Members) is { } f) return f;
        throw new MissingFieldException(type.Name, name);
    }
}
