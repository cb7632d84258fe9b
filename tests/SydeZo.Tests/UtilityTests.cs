/*
 * Unit tests for the shared helpers: StateMachine, AsyncEnumerableMultiplexer, WaitableReference,
 * weighted random selection, the interlocked limit helpers, and the JSON serializer options. Every
 * state machine test builds a door through Machine. Its transitions are Closed to Open, Open to
 * Closed (which may start during a running transition), and Closed to Locked, so Open to Locked is
 * not allowed. Asynchronous outcomes are bounded with WaitAsync or ServerFixture.EventuallyAsync,
 * so a hang fails the test instead of stalling it.
 */
using System.Text.Json;
using SydeZo.Shared.Collections;
using SydeZo.Shared.Serialization;
using SydeZo.Shared.State;
using SydeZo.Shared.Threading;

namespace SydeZo.Tests;

public class UtilityTests
{
    private enum Door { Closed, Open, Locked }

    /// <summary>
    /// Only the opening delegate changes from test to test; closing defaults to finishing at once.
    /// </summary>
    private static StateMachine<object, Door> Machine(Func<CancellationToken, Task> opening, Func<CancellationToken, Task>? closing = null)
        => new(new object(), Door.Closed,
            new StateTransition<Door>(Door.Closed, Door.Open, opening),
            new StateTransition<Door>(Door.Open, Door.Closed, closing ?? (_ => Task.CompletedTask), allowStartingFromTransition: true),
            new StateTransition<Door>(Door.Closed, Door.Locked));

    [Fact]
    public async Task StateMachineRunsListedTransitionsAndTellsLateSubscribers()
    {
        var machine = Machine(_ => Task.CompletedTask);
        var events = new List<(Door, bool)>();

        // The subscription comes after the first change, and the first expected event (Open, not
        // transitioning) shows that a late subscriber is told the current state.
        await machine.SetStateAsync(Door.Open);
        machine.OnStateChange += (_, state, transitioning) => events.Add((state, transitioning));
        // Open to Locked is not listed, so the call throws and fires no event.
        Assert.Throws<InvalidOperationException>(() => machine.SetState(Door.Locked));
        await machine.SetStateAsync(Door.Closed);

        // Closing fires two events, one while transitioning and one when done.
        Assert.Equal(new[] { (Door.Open, false), (Door.Closed, true), (Door.Closed, false) }, events);
    }

    [Fact]
    public async Task StateMachineQueuesAnAllowedTransitionBehindARunningOne()
    {
        var cancelled = false;
        // Opening waits until cancelled, and the finally records the cancellation.
        var machine = Machine(async token => {
            try { await Task.Delay(Timeout.Infinite, token); }
            finally { cancelled = true; }
        });

        // SetState starts the transition and returns while it is still running.
        machine.SetState(Door.Open);
        Assert.True(machine.IsTransitioning);
        Assert.Throws<InvalidOperationException>(() => machine.SetState(Door.Locked));
        // Closed may start during a running transition, so it cancels the opening and then runs.
        machine.SetState(Door.Closed);

        Assert.True(await ServerFixture.EventuallyAsync(() => machine.State == Door.Closed && !machine.IsTransitioning));
        Assert.True(cancelled);
    }

    [Fact]
    public async Task StateMachineSetStateAsyncEndsWithTheQueuedTransitionOrItsError()
    {
        var closing = new TaskCompletionSource();
        var machine = Machine(token => Task.Delay(Timeout.Infinite, token), _ => closing.Task);
        machine.SetState(Door.Open);

        var queued = machine.SetStateAsync(Door.Closed);
        // State already reads Closed while closing runs, yet the awaited call stays pending until
        // the closing task completes.
        Assert.True(await ServerFixture.EventuallyAsync(() => machine.State == Door.Closed));
        await Task.Delay(100);
        Assert.False(queued.IsCompleted);
        closing.SetResult();
        await queued.WaitAsync(TimeSpan.FromSeconds(5));

        // A queued state that another caller made invalid fails the caller that asked for it.
        machine = Machine(token => Task.Delay(Timeout.Infinite, token));
        machine.SetState(Door.Open);
        machine.OnStateChange += (_, state, transitioning) => {
            if (!transitioning) machine.SetState(state == Door.Open ? Door.Closed : Door.Locked);
        };
        await Assert.ThrowsAsync<InvalidOperationException>(() => machine.SetStateAsync(Door.Closed).WaitAsync(TimeSpan.FromSeconds(5)));

        // A transition that throws fails its caller and still ends.
        machine = Machine(async _ => { await Task.Yield(); throw new FormatException(); });
        await Assert.ThrowsAsync<FormatException>(() => machine.SetStateAsync(Door.Open).WaitAsync(TimeSpan.FromSeconds(5)));
        // A transition that failed does not leave the machine transitioning.
        Assert.False(machine.IsTransitioning);
    }

    [Fact]
    public async Task MultiplexerGivesEveryReaderEveryItemAndTheFault()
    {
        var source = new TaskCompletionSource();
        var multiplexer = new AsyncEnumerableMultiplexer<int>();
        async IAsyncEnumerable<int> Items()
        {
            yield return 1;
            yield return 2;
            await source.Task;
            yield return 3;
        }
        // A reader started before SetAsync still receives every item.
        var early = multiplexer.ToListAsync().AsTask();
        var setting = multiplexer.SetAsync(Items());
        // This reader starts while the source is blocked on source.Task after item 2.
        var late = Task.Run(() => multiplexer.ToListAsync().AsTask());
        // A reader takes the items read so far while the source is still being read.
        var streaming = Task.Run(() => AsyncEnumerable.Take(multiplexer, 2).ToListAsync().AsTask());
        // Taking 2 finishes while item 3 is still held back, which shows that items reach readers
        // as they are read.
        Assert.Equal(new[] { 1, 2 }, await streaming.WaitAsync(TimeSpan.FromSeconds(5)));
        source.SetResult();
        await setting;

        Assert.Equal(new[] { 1, 2, 3 }, await early);
        Assert.Equal(new[] { 1, 2, 3 }, await late);
        // Once the source ends, a synchronous enumeration replays all items.
        Assert.Equal(new[] { 1, 2, 3 }, multiplexer.ToList());

        var faulty = new AsyncEnumerableMultiplexer<int>();
        async IAsyncEnumerable<int> Faulty()
        {
            yield return 1;
            await Task.Yield();
            throw new FormatException();
        }
        var reader = faulty.ToListAsync().AsTask();
        // The source's exception reaches SetAsync, a reader that waited during it, and a reader
        // started afterwards.
        await Assert.ThrowsAsync<FormatException>(() => faulty.SetAsync(Faulty()));
        await Assert.ThrowsAsync<FormatException>(() => reader);
        await Assert.ThrowsAsync<FormatException>(() => faulty.ToListAsync().AsTask());
    }

    [Fact]
    public async Task WaitableReferenceWaitsForAnAcceptedValueOrTimesOut()
    {
        var reference = new WaitableReference<string>();
        // Only "ready" is accepted, so the earlier "not yet" is passed over.
        var waiting = reference.TryGetAsync(v => v == "ready", 10_000).AsTask();

        reference.Value = "not yet";
        reference.Value = "ready";

        Assert.Equal("ready", await waiting);
        // If no accepted value arrives within 50 ms, the call returns null instead of throwing.
        Assert.Null(await reference.TryGetAsync(v => v == "never", 50));
    }

    [Fact]
    public void WeightedRandomPicksByCumulativeWeight()
    {
        var items = new[] { "a", "b", "c" };
        // The weights are a=1, b=3 and c=0, totalling 4, and the draw is scaled by that total.
        // 0.25 gives 1.0, still within a's share, while 0.26 gives 1.04, which falls to b. c can
        // never be picked.
        double Weight(string s) => s == "b" ? 3 : s == "a" ? 1 : 0;

        Assert.Equal("a", items.Random(Weight, 0.0));
        Assert.Equal("a", items.Random(Weight, 0.25));
        Assert.Equal("b", items.Random(Weight, 0.26));
        Assert.Equal("b", items.Random(Weight, 0.999));
        Assert.Null(Array.Empty<string>().RandomOrDefault());
        // Five weighted draws with repetition, none of which can be the zero-weight c.
        Assert.Equal(5, items.RandomMany(5, Weight).Count(s => s == "a" || s == "b"));
        Assert.Equal(new[] { "a", "b", "c" }, items.RandomUnique().Order());
        // Unweighted unique draws return every item, while weighted ones drop c, whose weight is
        // zero.
        Assert.Equal(new[] { "a", "b" }, items.RandomUnique(Weight).Order());
        // Fractional weights leave no remainder once only zero weights are left.
        var draws = 0;
        // One 0.5 draw takes each of 0.1 and 0.2, leaving only the zero weight, so no third draw
        // is made; the throw after ten draws would end a loop that kept drawing.
        Assert.Equal(2, new[] { 0.1, 0.2, 0.0 }.RandomUnique(int.MaxValue, w => w, () => draws++ < 10 ? 0.5 : throw new TimeoutException()).Count());
        Assert.Equal(2, draws);
    }

    [Fact]
    public void WeightedRandomRefusesBadWeightsAndDraws()
    {
        var items = new[] { "a", "b" };

        // All-zero weights and an empty list leave nothing to pick, so these throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => items.Random(_ => 0));
        Assert.Throws<InvalidOperationException>(() => Array.Empty<string>().Random());
        // Negative or NaN weights are out of range, and so is a draw of 1.0, since accepted draws
        // run from 0 up to but excluding 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => items.Random(_ => -1));
        Assert.Throws<ArgumentOutOfRangeException>(() => items.Random(_ => double.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => items.Random(_ => 1, 1.0));
        // All-zero weights give an empty result here instead of throwing.
        Assert.Empty(items.RandomUnique(_ => 0));
    }

    [Fact]
    public void InterlockedHelpersKeepTheLimit()
    {
        long value = 10;

        // Min stores the smaller value and returns it: 10 with 4 becomes 4, and 9 then leaves it
        // at 4.
        Assert.Equal(4, InterlockedExtensions.Min(ref value, 4));
        Assert.Equal(4, InterlockedExtensions.Min(ref value, 9));
        // The add succeeds only if the sum stays within the limit: 4+3 = 7 is allowed, and 7+1 = 8
        // is refused. Incrementing 7 is refused with limit 7 but allowed with limit 8, ending at
        // 8.
        Assert.True(InterlockedExtensions.TryAddWithLimit(ref value, 3, 7));
        Assert.False(InterlockedExtensions.TryAddWithLimit(ref value, 1, 7));
        Assert.False(InterlockedExtensions.TryIncrementWithLimit(ref value, 7));
        Assert.True(InterlockedExtensions.TryIncrementWithLimit(ref value, 8));
        Assert.Equal(8, value);
    }

    [Fact]
    public void SerializerUsesCamelCaseLeavesOutNullsAndWritesEnumsAsStrings()
    {
        // The null property is left out, and the enum is written as its camel-cased name.
        var json = JsonSerializer.Serialize(new { FirstName = "x", Missing = (string?)null, Kind = DayOfWeek.Monday }, SerializerOptions.Default);
        var structured = JsonSerializer.Serialize(ExceptionSerializer.ToStructuredEvent(new TimeoutException("slow")), SerializerOptions.Default);

        Assert.Equal("{\"firstName\":\"x\",\"kind\":\"monday\"}", json);
        // Reading still accepts an enum given as a number.
        Assert.Equal(DayOfWeek.Friday, JsonSerializer.Deserialize<DayOfWeek>("5", SerializerOptions.Default));
        // Only the start is compared, since the stack trace varies.
        Assert.StartsWith("{\"type\":\"Exception\",\"exception\":\"System.TimeoutException\",\"message\":\"slow\",\"fullStackTrace\":", structured);
    }
}
