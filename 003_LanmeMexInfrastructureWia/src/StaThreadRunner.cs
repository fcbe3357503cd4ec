/*
 * Wraps a blocking function in a Task by starting a dedicated STA thread and passing its result or
 * exception to a TaskCompletionSource.
 */
namespace LanmeMex.Infrastructure;

/// <summary>
/// Runs a function on a new background STA thread, as COM and TWAIN require.
/// </summary>
internal static class StaThreadRunner
{
    public static Task<T> RunAsync<T>(Func<T> function, CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the thread starts.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<T>(cancellationToken);
        }

        // Continuations run asynchronously, so code awaiting the task does not resume on the STA
        // thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(function());
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        })
        {
            // A background thread, so a call still running does not keep the process alive.
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
