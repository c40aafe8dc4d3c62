/*
 * Holds the result of an early-accrual check: the store and session it came from, the selected ids
 * and their accrual candidates. It also defines two small types that report a CSV export's counts
 * and a failure to publish it.
 */
using static GaldaVio.Core.Data.GaldaVioStore;

namespace GaldaVio.Core.Data;

public sealed class EarlyAccrualPreview
{
    internal EarlyAccrualPreview(
        GaldaVioStore owner,
        long session,
        System.Collections.Immutable.ImmutableArray<long> selected,
        System.Collections.Immutable.ImmutableArray<GradeLedger.AccrualCandidate> candidates)
    {
        Owner = owner;
        Session = session;
        Selected = selected;
        Candidates = candidates;
        // Amount is summed once here, so later reads never recompute it; no candidates gives 0.
        Amount = candidates.Sum(candidate => candidate.Amount);
    }

    internal GaldaVioStore Owner { get; }

    internal long Session { get; }

    internal System.Collections.Immutable.ImmutableArray<long> Selected { get; }

    internal System.Collections.Immutable.ImmutableArray<GradeLedger.AccrualCandidate> Candidates { get; }

    public int SelectedCount => Selected.Length;

    /// <summary>
    /// Counts candidates, not selected ids, so it can differ from SelectedCount.
    /// </summary>
    public int EligibleCount => Candidates.Length;

    public long Amount { get; }
}

public sealed record CsvExportResult(int Marks, int Operations);

/// <summary>
/// Callers that catch IOException also catch this, with the cause kept as the inner exception.
/// </summary>
public sealed class CsvExportPublishException : System.IO.IOException
{
    internal CsvExportPublishException(Exception inner)
        : base("Could not publish both CSV reports.", inner)
    {
    }
}
