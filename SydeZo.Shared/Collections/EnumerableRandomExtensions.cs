/*
 * Picks random elements from a sequence, with optional per-item weights. It can pick one item,
 * throwing or returning default when nothing can be picked, or several items with or without
 * repetition. All overloads end in RandomInternal, which reads the sequence and its weights once,
 * draws a number in [0,1) for each pick, and walks the cumulative weights to find the item. The
 * shared Random is locked on every draw. Overloads that take a number or a generator let callers
 * fix the draws.
 */
namespace SydeZo.Shared.Collections;

public static class EnumerableRandomExtensions
{
    private static readonly Random Rand = new();

    private struct WeightedObject<T>
    {
        public T Value;
        public double Weight;
    }

    /// <summary>
    /// A weight of 1 for every item gives a uniform pick.
    /// </summary>
    public static TSource Random<TSource>(this IEnumerable<TSource> source)
        => Random(source, _ => 1);

    public static TSource Random<TSource>(this IEnumerable<TSource> source, Func<TSource, double> getWeight)
    {
        double random;
        lock (Rand) {
            random = Rand.NextDouble();
        }
        return Random(source, getWeight, random);
    }

    /// <summary>
    /// Synchronous
    /// </summary>
    public static TSource Random<TSource>(this IEnumerable<TSource> source, Func<TSource, double> getWeight, double random)
        => RandomInternal(source, 1, false, true, getWeight, () => random).Single();

    public static TSource? RandomOrDefault<TSource>(this IEnumerable<TSource> source)
        => RandomOrDefault(source, _ => 1);

    public static TSource? RandomOrDefault<TSource>(this IEnumerable<TSource> source, Func<TSource, double> getWeight)
    {
        double random;
        lock (Rand) {
            random = Rand.NextDouble();
        }
        return RandomOrDefault(source, getWeight, random);
    }

    /// <summary>
    /// Synchronous
    /// </summary>
    public static TSource? RandomOrDefault<TSource>(this IEnumerable<TSource> source, Func<TSource, double> getWeight, double random)
        => RandomInternal(source, 1, false, false, getWeight, () => random).SingleOrDefault();

    public static IEnumerable<TSource> RandomMany<TSource>(this IEnumerable<TSource> source, int count)
        => RandomMany(source, count, _ => 1);

    public static IEnumerable<TSource> RandomMany<TSource>(this IEnumerable<TSource> source, int count, Func<TSource, double> getWeight)
        => RandomInternal(source, count, true, false, getWeight, () => { lock (Rand) { return Rand.NextDouble(); } });

    public static IEnumerable<TSource> RandomMany<TSource>(this IEnumerable<TSource> source, int count, Func<TSource, double> getWeight, Func<double> getRandom)
        => RandomInternal(source, count, true, false, getWeight, getRandom);

    /// <summary>
    /// A count of int.MaxValue returns the whole sequence in random order, minus its zero-weight
    /// items, because the loop stops once the remaining weight reaches 0.
    /// </summary>
    public static IEnumerable<TSource> RandomUnique<TSource>(this IEnumerable<TSource> source)
        => RandomUnique(source, int.MaxValue, _ => 1);

    public static IEnumerable<TSource> RandomUnique<TSource>(this IEnumerable<TSource> source, int count)
        => RandomUnique(source, count, _ => 1);

    public static IEnumerable<TSource> RandomUnique<TSource>(this IEnumerable<TSource> source, Func<TSource, double> getWeight)
        => RandomUnique(source, int.MaxValue, getWeight);

    public static IEnumerable<TSource> RandomUnique<TSource>(this IEnumerable<TSource> source, int count, Func<TSource, double> getWeight)
        => RandomInternal(source, count, false, false, getWeight, () => { lock (Rand) { return Rand.NextDouble(); } });

    public static IEnumerable<TSource> RandomUnique<TSource>(this IEnumerable<TSource> source, int count, Func<TSource, double> getWeight, Func<double> getRandom)
        => RandomInternal(source, count, false, false, getWeight, getRandom);

    /// <summary>
    /// count caps the number of picks, and allowRepetition keeps picked items in the pool.
    /// throwOnEmpty turns a pool with no positive weight into an error instead of an empty result.
    /// Every value from getRandom must lie in [0,1).
    /// </summary>
    private static IEnumerable<TSource> RandomInternal<TSource>(IEnumerable<TSource> source, int count, bool allowRepetition, bool throwOnEmpty, Func<TSource, double> getWeight, Func<double> getRandom)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (getWeight is null) throw new ArgumentNullException(nameof(getWeight));
        if (getRandom is null) throw new ArgumentNullException(nameof(getRandom));

        // The source is enumerated and its weights checked up front, so a negative, NaN or
        // infinite weight throws before any pick is made.
        List<WeightedObject<TSource>> weightedSource = source.Select(x => {
            double weight = getWeight(x);
            if (weight < 0 || !double.IsFinite(weight)) {
                throw new ArgumentOutOfRangeException(nameof(getWeight), $"Invalid weight {weight}");
            }
            return new WeightedObject<TSource> {
                Value = x,
                Weight = weight
            };
        }).ToList();

        double totalWeight = weightedSource.Sum(x => x.Weight);

        // This catches an empty source, all-zero weights, and finite weights whose sum overflows
        // to infinity.
        if (totalWeight <= 0 || !double.IsFinite(totalWeight)) {
            if (throwOnEmpty) {
                throw new InvalidOperationException("The source sequence contains no elements with a non-zero weight");
            }
            return Enumerable.Empty<TSource>();
        }

        List<TSource> pickedValues = new();
        for (int i = 0; i < count; i++) {
            // Without repetition the pool shrinks, so fewer than count items come back once it
            // runs out.
            if (totalWeight <= 0 || weightedSource.Count <= 0) {
                break;
            }

            double random = getRandom();
            if (random < 0 || random >= 1) throw new ArgumentOutOfRangeException(nameof(getRandom), $"Invalid random value {random}");

            // Scales the draw onto the cumulative weights. With weights 1, 3 and random 0.5,
            // scaledRandom is 2, which passes the first item (2 minus 1 is 1) and picks the second.
            double scaledRandom = totalWeight * random;
            if (scaledRandom == 0) scaledRandom = double.Epsilon;

            foreach (WeightedObject<TSource> weightedObject in weightedSource) {
                // Zero-weight entries are passed without changing scaledRandom, so they can never
                // be chosen. Because the test is <=, a draw landing exactly on a boundary goes to
                // the earlier item.
                if (weightedObject.Weight > 0 && scaledRandom <= weightedObject.Weight) {
                    pickedValues.Add(weightedObject.Value);
                    if (allowRepetition) {
                        break;
                    }

                    // The break that follows stops the list from being enumerated again after this
                    // removal.
                    weightedSource.Remove(weightedObject);
                    // Summed again rather than subtracted, so only zero weights left make exactly 0.
                    totalWeight = weightedSource.Sum(x => x.Weight);
                    break;
                }
                scaledRandom -= weightedObject.Weight;
            }
        }
        return pickedValues;
    }
}
