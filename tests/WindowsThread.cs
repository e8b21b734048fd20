using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

// Mono's Windows Forms hands every await continuation to the thread that first ran a message loop,
// so the windows the tests open in this process all run on that one thread, one after another.
internal static class WindowsThread
{
    private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    static WindowsThread()
    {
        var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static Task Run(Action action)
    {
        var done = new TaskCompletionSource<bool>();
        work.Add(() => { try { action(); done.SetResult(true); } catch (Exception error) { done.SetException(error); } });
        return done.Task;
    }
}
