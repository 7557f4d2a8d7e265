using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace OptiControl.Tests;

/// <summary>
/// The one thread every window test runs on. Mono's WinForms posts await continuations
/// (WindowsFormsSynchronizationContext) and the quit of a message loop without a main form
/// (ExitThread) to the first thread that made a control, and xunit runs the tests after an async
/// test on pool threads; so this thread makes the first control, before any test, and runs them all.
/// </summary>
static class WindowThread
{
    static readonly BlockingCollection<Action> work = new();

    [ModuleInitializer]
    internal static void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            using (var first = new Control()) first.CreateControl();
            ready.Set();
            foreach (var item in work.GetConsumingEnumerable()) item();
        }) { IsBackground = true, Name = "windows" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    public static T Run<T>(Func<T> body)
    {
        var done = new TaskCompletionSource<T>();
        work.Add(() => { try { done.SetResult(body()); } catch (Exception error) { done.SetException(error); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public static void Run(Action body) => Run(() => { body(); return 0; });
}
