/*
 * Holds a value that async callers can wait on until it meets a condition. Each set pulses all
 * waiters, and they retest the condition under the monitor.
 */
using Nito.AsyncEx;

namespace SydeZo.Shared.Collections;

public sealed class WaitableReference<T>
{
    private readonly AsyncMonitor Monitor = new();

    private T? _Value;
    public T? Value {
        get => _Value;
        set {
            using (Monitor.Enter()) {
                _Value = value;
                Monitor.PulseAll();
            }
        }
    }

    public async ValueTask<T?> TryGetAsync(Func<T?, bool> accept, int millisecondsTimeout)
    {
        using CancellationTokenSource cts = new();
        cts.CancelAfter(millisecondsTimeout);

        // The timeout becomes a cancellation, so a value that is not accepted in time yields
        // default rather than an exception.
        return await TryGetAsync(accept, cts.Token);
    }

    public async ValueTask<T?> TryGetAsync(Func<T?, bool> accept, CancellationToken cancellationToken = default)
    {
        using (Monitor.Enter()) {
            while (true) {
                // The current value is tested first, so a value that is already acceptable returns
                // without waiting.
                if (accept(_Value)) {
                    return _Value;
                }

                if (cancellationToken.IsCancellationRequested) {
                    return default;
                }

                try {
                    await Monitor.WaitAsync(cancellationToken);
                }
                catch (TaskCanceledException) {
                    return default;
                }
            }
        }
    }
}
