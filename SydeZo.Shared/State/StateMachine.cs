using Nito.AsyncEx;

using System.Collections.Immutable;

namespace SydeZo.Shared.State;

/// <summary>
/// Runs one cancellable async transition at a time. Only pairs listed in validTransitions may be
/// entered, and duplicate start/end pairs make the constructor throw.
/// </summary>
public class StateMachine<TParent, TState> where TState : struct, Enum
{
    public StateMachine(TParent parent, TState initialState, params StateTransition<TState>[] validTransitions)
    {
        Parent = parent;
        State = initialState;
        IsTransitioning = false;
        ValidTransitions = validTransitions.ToImmutableDictionary(transition => (transition.StartingState, transition.EndingState));
    }

    private readonly object StateChangeLock = new();

    private readonly TParent Parent;

    public TState State {
        get; private set;
    }

    public bool IsTransitioning {
        get; private set;
    }

    private event StateChangeHandler<TParent, TState>? OnStateChangeInternal;

    public event StateChangeHandler<TParent, TState>? OnStateChange {
        add {
            lock (StateChangeLock) {
                OnStateChangeInternal += value;
                // New subscribers get the current state at once, under the lock, so they cannot
                // miss a change made between subscribing and the first event.
                value?.Invoke(Parent, State, IsTransitioning);
            }
        }
        remove {
            lock (StateChangeLock) {
                OnStateChangeInternal -= value;
            }
        }
    }

    private readonly ImmutableDictionary<(TState, TState), StateTransition<TState>> ValidTransitions;

    private CancellationTokenSource? CancelTransition;

    /// <summary>
    /// The transition that SetState last started or queued; it ends when that transition has run.
    /// </summary>
    private Task RequestedTransition = Task.CompletedTask;

    public void SetState(TState newState)
        => SetState((_, _) => newState);

    public bool SetState(Func<TState, bool, TState> newStateLambda)
    {
        lock (StateChangeLock) {
            // The lambda sees the current state and transition flag inside the lock, so the
            // decision and the change are atomic.
            TState newState = newStateLambda(State, IsTransitioning);
            // Setting the current state again is a no-op and raises no events.
            if (newState.Equals(State)) {
                return false;
            }
            if (!ValidTransitions.TryGetValue((State, newState), out StateTransition<TState>? transition)) {
                throw new InvalidOperationException($"Invalid state transition from ${State} to {newState}");
            }

            if (IsTransitioning) {
                if (!transition.AllowStartingFromTransition) {
                    throw new InvalidOperationException($"State transition from ${State} to {newState} is not " +
                        $"allowed when the starting state is still in transition");
                }

                // Only one queued follow-up is allowed per running transition. A second request
                // after cancellation throws instead of racing the first.
                if (CancelTransition!.IsCancellationRequested) {
                    throw new InvalidOperationException($"State transition from ${State} to {newState} is not " +
                        $"allowed because the starting state is still in transition, but has already been " +
                        $"cancelled by a previous SetState operation");
                }

                CancelTransition.Cancel();

                // The wait is captured before leaving the lock so the queued SetState runs only
                // after the current transition's cleanup sets the event. A queued state that is no
                // longer valid by then faults the returned task.
                Task transitionComplete = TransitionComplete.WaitAsync();

                async Task WaitThenSetState()
                {
                    await transitionComplete;
                    await SetStateAsync(newState);
                }

                RequestedTransition = WaitThenSetState();
                return true;
            }
            else {
                // State changes before the transition lambda runs, so State reports the target
                // while IsTransitioning is true.
                State = newState;

                IsTransitioning = true;
                TransitionComplete.Reset();
                OnStateChangeInternal?.Invoke(Parent, newState, true);

                CancelTransition = new();
                CancellationToken cancellationToken = CancelTransition.Token;

                // Any other exception from the lambda faults the returned task, after the cleanup.
                async Task RunTransition()
                {
                    try {
                        await transition.TransitionLambda(cancellationToken);
                    }
                    catch (OperationCanceledException) { }
                    finally {
                        // Cleanup and the completion event happen under the lock so a queued
                        // SetState cannot start before IsTransitioning is cleared.
                        lock (StateChangeLock) {
                            CancelTransition?.Dispose();
                            CancelTransition = null;

                            IsTransitioning = false;

                            TransitionComplete.Set();

                            OnStateChangeInternal?.Invoke(Parent, newState, false);
                        }
                    }
                }

                RequestedTransition = RunTransition();
                return true;
            }
        }
    }

    private readonly AsyncManualResetEvent TransitionComplete = new(set: true);

    public Task SetStateAsync(TState newState)
        => SetStateAsync((_, _) => newState);

    /// <summary>
    /// Completes when the requested transition finishes, also when it was queued behind a running
    /// one, or at once if the state was already the target. It fails with the transition's error.
    /// </summary>
    public Task SetStateAsync(Func<TState, bool, TState> newStateLambda)
    {
        lock (StateChangeLock) {
            if (!SetState(newStateLambda)) {
                return Task.CompletedTask;
            }
            return RequestedTransition;
        }
    }
}
