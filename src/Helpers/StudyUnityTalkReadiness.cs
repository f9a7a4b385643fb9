namespace BellaLio.App.Helpers;

/// <summary>
/// Lets lesson speech wait until the study avatar session is on screen. Each session gets a
/// generation number; MarkReady and Cancel only act on the current one, so a late call from a
/// session that was already left changes nothing.
/// </summary>
public static class StudyUnityTalkReadiness
{
    private static readonly object Gate = new();
    private static int generation;
    private static TaskCompletionSource<bool> ready = NewCompleted();

    /// <summary>Starts a new session that is not ready yet and returns its generation.</summary>
    public static int BeginSession()
    {
        TaskCompletionSource<bool> previous;
        int gen;
        lock (Gate)
        {
            previous = ready;
            gen = ++generation;
            ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Waiters of the replaced session are released as cancelled, not left hanging.
        previous.TrySetCanceled();
        return gen;
    }

    public static void MarkReady(int sessionGeneration)
    {
        lock (Gate)
        {
            if (sessionGeneration == generation)
                ready.TrySetResult(true);
        }
    }

    public static void Cancel(int sessionGeneration)
    {
        lock (Gate)
        {
            if (sessionGeneration == generation)
                ready.TrySetCanceled();
        }
    }

    /// <summary>
    /// Completes when the current session is ready (at once when no session was ever begun).
    /// Throws <see cref="OperationCanceledException"/> when the session is cancelled or replaced,
    /// or when <paramref name="ct"/> is cancelled.
    /// </summary>
    public static async Task WaitUntilReadyAsync(CancellationToken ct = default)
    {
        Task<bool> task;
        lock (Gate)
            task = ready.Task;
        await task.WaitAsync(ct).ConfigureAwait(false);
    }

    private static TaskCompletionSource<bool> NewCompleted()
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        tcs.SetResult(true);
        return tcs;
    }
}
