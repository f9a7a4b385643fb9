using Microsoft.UI.Dispatching;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers;

/// <summary>
/// Runs work on a dispatcher queue's UI thread and completes when the work has finished there.
/// Work already on that thread runs at once; an exception from the work faults the returned task.
/// </summary>
public static class DispatcherQueueExtensions
{
    public static Task EnqueueAsync(this DispatcherQueue queue, Action work) =>
        queue.EnqueueAsync(() =>
        {
            work();
            return Task.CompletedTask;
        });

    public static Task EnqueueAsync(this DispatcherQueue queue, Func<Task> work)
    {
        if (queue.HasThreadAccess)
            return work();

        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = queue.TryEnqueue(async () =>
        {
            try
            {
                await work();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        // A queue that is shutting down refuses new work.
        if (!queued)
            done.SetException(new InvalidOperationException("The UI dispatcher queue did not accept the work."));
        return done.Task;
    }
}

/// <summary>
/// The main window's UI thread, for code that holds no element of its own
/// (<c>AppServices.Dispatcher</c> is the instance).
/// </summary>
public sealed class AppDispatcher
{
    private static DispatcherQueue Queue =>
        App.MainWindowInstance?.DispatcherQueue
        ?? throw new InvalidOperationException("The main window does not exist yet.");

    public static Task EnqueueAsync(Action work) => Queue.EnqueueAsync(work);

    public Task RunAsync(Func<Task> work) => Queue.EnqueueAsync(work);
}

/// <summary>Same as <see cref="AppDispatcher"/>, under the name the dialog helpers use.</summary>
public static class DispatcherHelper
{
    public static Task RunAsync(Func<Task> work) => AppServices.Dispatcher.RunAsync(work);
}
