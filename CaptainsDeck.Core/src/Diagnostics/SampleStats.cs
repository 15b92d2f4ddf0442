/*
 * Collects latency samples in memory and computes statistics from them on demand. Each Percentile
 * call copies and sorts the whole list, so Summary sorts three times. An empty sample gives 0 or
 * "n=0".
 */
using System.Globalization;

namespace CaptainsDeck.Core.Diagnostics;

/// <summary>
/// Sample of latency readings with percentile and summary output — for standing up
/// before/after measurements around a change without eyeballing single numbers.
/// </summary>
public sealed class SampleStats
{
    private readonly List<double> _samples = new();

    public int Count => _samples.Count;

    public void Add(double ms) => _samples.Add(ms);

    public void Clear() => _samples.Clear();

    public double Max => _samples.Count == 0 ? 0 : _samples.Max();

    public double Mean => _samples.Count == 0 ? 0 : _samples.Average();

    public int CountAbove(double ms)
    {
        int n = 0;
        // Strictly greater, so samples equal to the threshold are not counted.
        foreach (double s in _samples) if (s > ms) n++;
        return n;
    }

    public double Percentile(double p)
    {
        if (_samples.Count == 0) return 0;
        double[] sorted = _samples.ToArray();
        Array.Sort(sorted);
        // Interpolates between closest ranks. With 5 samples, p=95 gives rank 3.8, so the result
        // is sorted[3] plus 0.8 of the gap to sorted[4].
        double rank = p / 100.0 * (sorted.Length - 1);
        int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a period whatever the machine's locale.
    /// </summary>
    public string Summary(string unit = "ms") =>
        Count == 0 ? "n=0" : string.Create(CultureInfo.InvariantCulture, $"n={Count} p50={Percentile(50):0.00}{unit} " +
            $"p95={Percentile(95):0.00}{unit} p99={Percentile(99):0.00}{unit} max={Max:0.00}{unit}");
}
