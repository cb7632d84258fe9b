/*
 * Describes one allowed move between two states; StateMachine looks transitions up by their start
 * and end pair. The lambda receives a token that a later SetState cancels to interrupt it, and the
 * second constructor uses an already completed task for moves that do no work.
 * AllowStartingFromTransition lets this move be requested while the machine is still running the
 * previous one.
 */
namespace SydeZo.Shared.State;

public class StateTransition<TState> where TState : struct, Enum
{
    public StateTransition(TState startingState, TState endingState, Func<CancellationToken, Task> transitionLambda,
        bool allowStartingFromTransition = false)
    {
        StartingState = startingState;
        EndingState = endingState;
        TransitionLambda = transitionLambda;
        AllowStartingFromTransition = allowStartingFromTransition;
    }

    public StateTransition(TState startingState, TState endingState, bool allowStartingFromTransition = false)
    {
        StartingState = startingState;
        EndingState = endingState;
        TransitionLambda = _ => Task.CompletedTask;
        AllowStartingFromTransition = allowStartingFromTransition;
    }

    public TState StartingState { get; private init; }
    public TState EndingState { get; private init; }

    /// <summary>
    /// Long-lived task that is released when state transitions, normally imposing some state onto other objects
    /// </summary>
    public Func<CancellationToken, Task> TransitionLambda { get; private init; }

    public bool AllowStartingFromTransition { get; private init; }
}
