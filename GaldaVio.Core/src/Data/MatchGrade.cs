/*
 * Holds immutable grade results, a review of open matches between grades, and a read-only view
 * over a ledger merge preview. MatchReview finds every grade linked to a given one by treating
 * matches as undirected edges between disputed and candidate ids, optionally limited to an allowed
 * id set. GradeMergePreview keeps its store, session and snapshot, and computes each public value
 * from the snapshot on every read.
 */
using System.Collections.Immutable;

namespace GaldaVio.Core.Data;

public sealed record MatchGrade(
    long Id,
    MatchSourceRecord Main,
    GradeState State,
    bool IsDisputed,
    DateOnly? EligibleDate,
    long Posted,
    long Target,
    long? PendingAdjustment,
    ImmutableArray<MatchSourceRecord> Records);

public sealed record MatchReview(
    ImmutableArray<OpenGradeMatch> Matches,
    ImmutableDictionary<long, MatchGrade> Grades)
{
    public IReadOnlySet<long> RelatedIds(long gradeId, IReadOnlySet<long>? within = null)
        => ConnectedIds(gradeId, Matches, within);

    internal static HashSet<long> ConnectedIds(
        long start, IEnumerable<OpenGradeMatch> matches, IReadOnlySet<long>? allowed = null)
    {
        var links = new Dictionary<long, List<long>>();
        void Link(long from, long to)
        {
            if (!links.TryGetValue(from, out var list)) links.Add(from, list = []);
            list.Add(to);
        }
        foreach (var m in matches)
        {
            // A match counts only when both of its ids are allowed, so a filter that drops either
            // end cuts that edge; with matches 1–2 and 2–3 and allowed {1,2}, only 1–2 survives.
            if (allowed is not null && !(allowed.Contains(m.DisputedId) && allowed.Contains(m.CandidateId))) continue;
            Link(m.DisputedId, m.CandidateId);
            Link(m.CandidateId, m.DisputedId);
        }
        // Breadth-first search whose result always contains the start id, even when it has no
        // links or lies outside the allowed set; matches 1–2, 2–3 and 4–5 searched from 1 give
        // {1,2,3}.
        var linked = new HashSet<long> { start };
        var queue = new Queue<long>();
        queue.Enqueue(start);
        while (queue.TryDequeue(out var current))
            if (links.TryGetValue(current, out var adjacent))
                foreach (var id in adjacent)
                    if (linked.Add(id)) queue.Enqueue(id);
        return linked;
    }
}

public sealed class GradeMergePreview
{
    internal GradeMergePreview(GaldaVioStore owner, long session, GradeLedger.MergePreview snapshot)
    {
        Owner = owner;
        Session = session;
        Snapshot = snapshot;
    }

    internal GaldaVioStore Owner { get; }

    internal long Session { get; }

    internal GradeLedger.MergePreview Snapshot { get; }

    public MatchSourceRecord Main
        => GradeLedger.ToMatchSource(Snapshot.Observations.Single(o => o.Id == Snapshot.MainObservationId));

    /// <summary>
    /// Any immediate accrual value overrides the ledger state with Accrued.
    /// </summary>
    public GradeState State => ImmediateAccrual is null
        ? GaldaVioStore.ReadGradeState(Snapshot.Result.State) : GradeState.Accrued;

    public DateOnly? EligibleDate => GradeLedger.ParseMatchDate(Snapshot.Result.EligibleDate);

    public long Posted => Snapshot.Result.Actual;

    public long Target => Snapshot.Result.Target;

    public long Compensation => Snapshot.Result.Compensation;

    public long? ImmediateAccrual => Snapshot.Result.ImmediateAccrual;

    public bool HasConflict => Snapshot.Result.HasConflict;

    public bool IsDisputed => Snapshot.Result.IsDisputed;
}
