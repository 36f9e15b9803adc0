using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace DraneRia.Tests;

/// <summary>
/// Mono's WinForms serves one GUI thread, the first one that makes a control, and posts every
/// await continuation of a form there. Each test that makes controls runs its body on this one
/// thread, whatever thread xunit runs the test on.
/// </summary>
public static class UiThread
{
    private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

    static UiThread()
    {
        var thread = new Thread(() =>
        {
            foreach (Action action in Work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true, Name = "UI tests" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The thread must end with the test run, or Mono waits for its GUI thread at unload.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => Work.CompleteAdding();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Work.CompleteAdding();
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }
}
