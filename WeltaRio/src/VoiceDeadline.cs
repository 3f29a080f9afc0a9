/*
 * Runs an async operation under a timeout linked to the caller's token. A cancellation caused by
 * the timer is turned into a TimeoutException subtype, while cancellation by the caller passes
 * through unchanged.
 */
namespace WeltaRio;

sealed class VoiceDeadlineException : TimeoutException
{
    public VoiceDeadlineException(OperationCanceledException inner)
        : base("Voice request timed out", inner)
    {
    }
}

static class VoiceDeadline
{
    public static async Task<T> Run<T>(Func<CancellationToken, Task<T>> operation,
        CancellationToken caller, int milliseconds)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(caller);
        bounded.CancelAfter(milliseconds);
        try
        {
            return await operation(bounded.Token);
        }
        catch (OperationCanceledException error)
        when (!caller.IsCancellationRequested && bounded.IsCancellationRequested)
        {
            // The filter catches only when the caller's token is clear but the linked source
            // fired, which means the timer expired; every other cancellation propagates as thrown.
            throw new VoiceDeadlineException(error);
        }
    }
}
