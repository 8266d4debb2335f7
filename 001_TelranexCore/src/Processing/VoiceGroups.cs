namespace Telranex.Core.Processing;

/// <summary>
/// One voice over a phrase whole enough to compare voices by, with how many seconds of audio it covers.
/// </summary>
public sealed record VoicePrint(float[] Vector, double Seconds)
{
    /// <summary>Cosine similarity; zero unless both are the same length and neither is all zeros.</summary>
    public static double Similarity(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        if (left.Length != right.Length || left.Length == 0) return 0;

        var product = 0.0; var leftSquared = 0.0; var rightSquared = 0.0;
        for (var index = 0; index < left.Length; index++)
        {
            product += left[index] * right[index];
            leftSquared += left[index] * left[index];
            rightSquared += right[index] * right[index];
        }

        // The result lies between -1 and 1, and a zero vector on either side gives 0.
        return leftSquared <= 0 || rightSquared <= 0 ? 0 : product / Math.Sqrt(leftSquared * rightSquared);
    }

    /// <summary>One voice out of its several tellings, longer tellings counting for more.</summary>
    public static VoicePrint Average(IEnumerable<VoicePrint> prints)
    {
        float[]? sum = null;
        var seconds = 0.0;

        foreach (var print in prints)
        {
            // The first print fixes the vector length, even if it is then skipped. Prints of any
            // other length are left out entirely.
            sum ??= new float[print.Vector.Length];

            // Each telling counts by its direction, weighted by how long it lasts, not by how loud it is.
            var length = Math.Sqrt(print.Vector.Sum(value => (double)value * value));
            // Skipped prints add no seconds either.
            if (length <= 0 || print.Vector.Length != sum.Length) continue;

            // Each print becomes a unit vector scaled by its seconds. The sum stays unnormalised,
            // which cosine similarity ignores.
            for (var index = 0; index < sum.Length; index++) sum[index] += (float)(print.Vector[index] / length * print.Seconds);
            seconds += print.Seconds;
        }

        // No usable input gives an empty vector and zero seconds.
        return new VoicePrint(sum ?? [], seconds);
    }
}

/// <summary>
/// Deciding which telling belongs with which, when nothing has been written down about who is who.
/// </summary>
public static class VoiceGroups
{
    /// <summary>
    /// Merges the most similar groups while their duration-weighted similarity reaches sameVoice,
    /// and numbers the groups in order of first appearance.
    /// </summary>
    public static int[] Cluster(IReadOnlyList<VoicePrint> prints, double sameVoice)
    {
        var count = prints.Count;
        var members = Enumerable.Range(0, count).ToArray();
        // With zero or one print, each is its own group.
        if (count < 2) return members;

        // Keeps every weight above zero, so the division by merged weight never divides by zero.
        var weight = prints.Select(print => Math.Max(double.Epsilon, print.Seconds)).ToArray();
        var live = Enumerable.Repeat(true, count).ToArray();
        // Larger means nearer.
        var similarity = new double[count, count];

        for (var first = 0; first < count; first++)
            for (var second = first + 1; second < count; second++)
                similarity[first, second] = similarity[second, first] =
                    VoicePrint.Similarity(prints[first].Vector, prints[second].Vector);

        for (; ; )
        {
            // Starting at sameVoice and comparing with >= lets a pair exactly at the threshold
            // merge, and among equal best pairs the last one scanned wins. into is always the
            // lower index, so a group keeps its lowest member's label.
            var best = sameVoice;
            var into = -1; var from = -1;

            for (var first = 0; first < count; first++)
                if (live[first])
                    for (var second = first + 1; second < count; second++)
                        if (live[second] && similarity[first, second] >= best) (best, into, from) = (similarity[first, second], first, second);

            if (into < 0) break;

            var merged = weight[into] + weight[from];
            live[from] = false;

            for (var index = 0; index < count; index++)
            {
                // Relabels every print of the absorbed group, including ones merged into it
                // earlier.
                if (members[index] == from) members[index] = into;
                if (!live[index] || index == into) continue;
                // Duration-weighted average linkage. If into has 3 s at 0.8 to index and from has
                // 1 s at 0.4, the result is (3·0.8 + 1·0.4) / 4 = 0.7.
                similarity[index, into] = similarity[into, index] =
                    (weight[into] * similarity[into, index] + weight[from] * similarity[from, index]) / merged;
            }

            // This must come after the loop, which still needs the old weight of into.
            weight[into] = merged;
        }

        var numbers = new Dictionary<int, int>();
        // Labels are each group's lowest member index, renumbered densely by first appearance: [0,
        // 0, 2, 0, 4] becomes [0, 0, 1, 0, 2].
        return [.. members.Select(value => numbers.TryGetValue(value, out var number) ? number : numbers[value] = numbers.Count)];
    }
}
