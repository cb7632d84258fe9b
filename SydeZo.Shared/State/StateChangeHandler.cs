namespace SydeZo.Shared.State;

/// <summary>
/// Raised with the state being entered while isTransitioning is true, and again with the same state
/// once its transition has finished.
/// </summary>
public delegate void StateChangeHandler<TParent, TState>(TParent parent, TState state, bool isTransitioning);
