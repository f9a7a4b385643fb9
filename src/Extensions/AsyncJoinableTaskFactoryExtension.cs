/*
 * Runs work on the UI thread and returns a task that finishes when the work does. If no dispatcher
 * is found or the caller already has thread access, the work runs inline. Otherwise it is queued,
 * and its result or exception comes back through a TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace BellaLio.App.Extensions
{
	internal static class AsyncJoinableTaskFactoryExtension
	{
		public static Task RunOnUiThreadAsync(Action action)
		{
			return RunOnUiThreadAsync(() =>
			{
				action();
				return Task.CompletedTask;
			});
		}

		public static async Task RunOnUiThreadAsync(Func<Task> work)
		{
			// Uses the current thread's queue first, then the main window's queue; if both are
			// null, the work runs on the calling thread.
			DispatcherQueue dispatcher = DispatcherQueue.GetForCurrentThread() ?? global::BellaLio.App.App.MainWindowInstance?.DispatcherQueue;
			if (dispatcher == null || dispatcher.HasThreadAccess)
			{
				await work();
				return;
			}
			TaskCompletionSource completion = new TaskCompletionSource();
			bool enqueued = dispatcher.TryEnqueue(async () =>
			{
				try
				{
					await work();
					completion.TrySetResult();
				}
				catch (Exception ex)
				{
					completion.TrySetException(ex);
				}
			});
			if (!enqueued)
			{
				throw new InvalidOperationException("Failed to marshal work to the UI thread.");
			}
			await completion.Task;
		}
	}
}
