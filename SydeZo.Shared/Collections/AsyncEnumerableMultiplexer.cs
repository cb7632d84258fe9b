/*
 * Buffers the items of one async source so that any number of readers can each replay them from
 * the start. Readers can do this asynchronously while the source is still being read, or
 * synchronously once it has finished. SetAsync pulls from the source and appends each item under
 * an AsyncMonitor, pulsing any waiting readers. Each async enumerator keeps its own position and
 * waits on the same monitor once it has caught up. A source failure is stored and rethrown to
 * readers, and SetAsync may run only once.
 */
using Nito.AsyncEx;

namespace SydeZo.Shared.Collections;

public class AsyncEnumerableMultiplexer<T> : IAsyncEnumerable<T>, IEnumerable<T>
{
    private readonly List<T> Values = new();
    private readonly AsyncMonitor Monitor = new();

    public bool IsComplete { get; private set; } = false;
    public bool IsSet { get; private set; } = false;
    public Exception? FaultException { get; private set; }

    //There is no mandatory start() method for IAsyncEnumerables, but in our case, we need
    //the read conclusion logic to stop blocking and retain what it got, as soon as the
    //first processing loop begins, as no new readings are coming with no consumers
    public async Task SetAsync(IAsyncEnumerable<T> values, CancellationToken cancellationToken = default)
    {
        // The monitor is held only around each change, never across an await of the source, so
        // readers take each item as it arrives.
        using (Monitor.Enter()) {
            // The check and the flag are both set under the monitor, so two concurrent calls
            // cannot both start reading.
            if (IsSet) {
                throw new InvalidOperationException("Cannot call Set() multiple times on AsyncEnumerableMultiplexer");
            }
            IsSet = true;
        }

        try {
            await foreach (T value in values.WithCancellation(cancellationToken)) {
                using (Monitor.Enter()) {
                    Values.Add(value);
                    Monitor.PulseAll();
                }
            }
        }
        catch(Exception ex) {
            // This is stored before the finally block signals completion, so readers woken by that
            // pulse throw the fault instead of just ending. A cancelled read lands here too and
            // faults the readers.
            FaultException = ex;
            throw;
        }
        finally {
            using (Monitor.Enter()) {
                IsComplete = true;
                Monitor.PulseAll();
            }
        }
    }

    public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        => new AsyncEnumerator(this, cancellationToken);

    /// <summary>
    /// Allowed only after completion, because this enumerator reads the buffer without the monitor
    /// and cannot wait for more items.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
        => IsComplete ? new Enumerator(this)
        : throw new InvalidOperationException(
            "The synchronous enumerator may only be used after all input is received. Use GetAsyncEnumerator() instead.");

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    private class AsyncEnumerator : IAsyncEnumerator<T>
    {
        public AsyncEnumerator(AsyncEnumerableMultiplexer<T> source, CancellationToken cancellationToken = default)
        {
            Source = source;
            CT = cancellationToken;
        }

        /// <summary>
        /// For reference types this throws both before the first move and on a null item.
        /// </summary>
        public T Current => _Current ?? throw new InvalidOperationException();

        public ValueTask DisposeAsync()
            => ValueTask.CompletedTask;

        public async ValueTask<bool> MoveNextAsync()
        {
            using (Source.Monitor.Enter()) {
                Source.ThrowIfFaulted();

                // Positions start at -1, so the first call reads index 0. With 3 items buffered
                // and the position at 2, index 3 waits for a pulse, or returns false once the
                // source is complete.
                int index = ++CurrentPosition;
                while (Source.Values.Count <= index) {
                    if (Source.IsComplete) {
                        return false;
                    }

                    // WaitAsync gives up the monitor while waiting and retakes it before
                    // returning, so the writer can add items meanwhile. The loop then rechecks,
                    // because a pulse may signal completion or a fault rather than a new item.
                    await Source.Monitor.WaitAsync(CT);
                    Source.ThrowIfFaulted();
                }
                _Current = Source.Values[index];
                return true;
            }
        }

        private readonly AsyncEnumerableMultiplexer<T> Source;
        private readonly CancellationToken CT;
        private T? _Current;
        private int CurrentPosition = -1;
    }

    private void ThrowIfFaulted()
    {
        if (FaultException is not null) {
            throw FaultException;
        }
    }

    private class Enumerator : IEnumerator<T>
    {
        private readonly AsyncEnumerableMultiplexer<T> Source;

        public Enumerator(AsyncEnumerableMultiplexer<T> source)
            => Source = source;

        public T Current => _Current ?? throw new InvalidOperationException();
        object System.Collections.IEnumerator.Current => Current!;

        public void Dispose() { }

        public bool MoveNext()
        {
            Source.ThrowIfFaulted();

            int index = ++CurrentPosition;
            if (index >= Source.Values.Count) {
                return false;
            }
            _Current = Source.Values[index];
            return true;
        }

        public void Reset()
            => CurrentPosition = -1;

        private T? _Current;
        private int CurrentPosition = -1;
    }
}
