namespace SydeZo.Shared.Threading;

public static class InterlockedExtensions
{
    /// <summary>
    /// Atomically lowers location1 to value if value is smaller, retrying the compare-exchange
    /// until no other thread changed it between read and write. Returns the stored result.
    /// </summary>
    public static long Min(ref long location1, long value)
    {
        long newValue;
        long currentValue;
        do
        {
            currentValue = Interlocked.Read(ref location1);
            newValue = Math.Min(currentValue, value);
        }
        while (Interlocked.CompareExchange(ref location1, newValue, currentValue) != currentValue);

        return newValue;
    }

    /// <summary>
    /// Atomically increments a number if the new number would be less than or equal to the limit
    /// </summary>
    /// <param name="location">A reference to the number to increment</param>
    /// <param name="value">The number to add to the location</param>
    public static bool TryAddWithLimit(ref long location, long value, long limit)
    {
        long currentValue, newValue;
        do
        {
            // Read and add are retried together so a concurrent add can never push the total past
            // limit. An overflowing sum wraps negative and passes the check.
            currentValue = Interlocked.Read(ref location);
            newValue = currentValue + value;
            // Returns false without writing, so a failed attempt leaves location unchanged.
            if (newValue > limit)
                return false;
        } while (Interlocked.CompareExchange(ref location, newValue, currentValue) != currentValue);
        return true;
    }

    /// <summary>
    /// Atomically increments a number if the new number would be less than or equal to the limit
    /// </summary>
    /// <param name="location">A reference to the number to increment</param>
    public static bool TryIncrementWithLimit(ref long location, long limit)
        => TryAddWithLimit(ref location, 1, limit);
}
