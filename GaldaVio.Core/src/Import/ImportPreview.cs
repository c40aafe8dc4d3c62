/*
 * Holds the result of an import dry run: one preview row per record, matches, errors, and balance
 * and pending totals before and after, together with the request, records and fingerprint kept for
 * later use. ImportRecordPreview pairs a row's incoming values with its previous ones and its
 * contribution figures. ImportPreview copies every input list into an immutable array when built,
 * so later changes to the caller's lists do not alter it. Confirmability, change detection and the
 * per-kind views are all derived from those snapshots.
 */
using System.Collections.Immutable;

namespace GaldaVio.Core.Import;

public sealed record ImportRecordPreview(
    ImportChangeKind Change,
    int? LineNumber,
    string ExternalId,
    DateOnly Date,
    string Subject,
    int Grade,
    string Comment,
    long? MarkId,
    DateOnly? PreviousDate,
    string? PreviousSubject,
    int? PreviousGrade,
    string? PreviousComment,
    bool WasDeleted,
    bool IsMainSource,
    string StateBefore,
    string StateAfter,
    long PostedContributionBefore,
    long TargetContributionAfter,
    long PendingAdjustmentAfter,
    long BalanceImpact,
    DateOnly? EligibleDateAfter,
    ImmutableArray<long> PotentialMatchMarkIds)
{
    /// <summary>
    /// Starts as empty rather than default, because enumerating a default ImmutableArray throws.
    /// </summary>
    public ImmutableArray<ImportBindingCandidate> BindingCandidates { get; init; } =
        ImmutableArray<ImportBindingCandidate>.Empty;
}

public sealed class ImportPreview
{
    private readonly ImmutableArray<ImportGradeRecord> records;
    private readonly ImmutableArray<ImportRecordPreview> items;
    private readonly ImmutableArray<ImportMatch> matches;
    private readonly ImmutableArray<ImportError> errors;

    internal ImportPreview(
        ImportRequest request,
        IReadOnlyList<ImportGradeRecord> records,
        string fingerprint,
        DateOnly basisDate,
        long? sourceId,
        string sourceName,
        bool createsSource,
        IReadOnlyList<ImportRecordPreview> items,
        IReadOnlyList<ImportMatch> matches,
        IReadOnlyList<ImportError> errors,
        long balanceBefore,
        long balanceAfter,
        long pendingBefore,
        long pendingAfter,
        long parentSessionToken,
        Guid instanceId,
        PluginImportResult? fetchedFrom = null)
    {
        // The empty with-expression creates a shallow copy of the request record, so the preview
        // holds its own instance.
        Request = request with { };
        // ToImmutableArray copies each list here, so a caller mutating its list afterwards does
        // not change the preview.
        this.records = records.ToImmutableArray();
        this.items = items.ToImmutableArray();
        this.matches = matches.ToImmutableArray();
        this.errors = errors.ToImmutableArray();
        Fingerprint = fingerprint;
        BasisDate = basisDate;
        SourceId = sourceId;
        SourceName = sourceName;
        CreatesSource = createsSource;
        BalanceBefore = balanceBefore;
        BalanceAfter = balanceAfter;
        PendingBefore = pendingBefore;
        PendingAfter = pendingAfter;
        ParentSessionToken = parentSessionToken;
        InstanceId = instanceId;
        FetchedFrom = fetchedFrom;
    }

    internal ImportRequest Request { get; }

    internal PluginImportResult? FetchedFrom { get; }
    internal IReadOnlyList<ImportGradeRecord> Records => records;
    internal string Fingerprint { get; }
    internal DateOnly BasisDate { get; }

    internal long ParentSessionToken { get; }
    internal Guid InstanceId { get; }

    public long? SourceId { get; }
    public string SourceName { get; }
    public bool CreatesSource { get; }
    public IReadOnlyList<ImportRecordPreview> Items => items;
    public IReadOnlyList<ImportMatch> Matches => matches;

    /// <summary>
    /// Read through the request rather than stored separately, so the bindings always match the
    /// request that built this preview.
    /// </summary>
    public ImmutableDictionary<int, long> Bindings => Request.Bindings;

    public IReadOnlyList<ImportError> Errors => errors;

    public long BalanceBefore { get; }
    public long BalanceAfter { get; }
    public long PendingBefore { get; }
    public long PendingAfter { get; }

    /// <summary>
    /// Only errors block confirmation; a preview with no changes at all can still be confirmed.
    /// </summary>
    public bool CanConfirm => Errors.Count == 0;
    public ImportMode Mode => Request.Mode;
    public DateOnly? From => Request.From;
    public DateOnly? To => Request.To;

    /// <summary>
    /// Any one signal is enough: if every item is Unchanged but BalanceBefore is 100 and
    /// BalanceAfter is 120, this is still true.
    /// </summary>
    public bool HasChanges =>
        CreatesSource || Bindings.Count > 0 || Matches.Count > 0
        || BalanceBefore != BalanceAfter || PendingBefore != PendingAfter
        || Items.Any(item => item.Change != ImportChangeKind.Unchanged);

    /// <summary>
    /// This view and the four below filter Items again and allocate a new array on every access.
    /// </summary>
    public IReadOnlyList<ImportRecordPreview> New => Items.Where(item => item.Change == ImportChangeKind.New).ToArray();

    public IReadOnlyList<ImportRecordPreview> Updated =>
        Items.Where(item => item.Change == ImportChangeKind.Updated).ToArray();

    public IReadOnlyList<ImportRecordPreview> Unchanged => Items.Where(item => item.Change == ImportChangeKind.Unchanged).ToArray();
    public IReadOnlyList<ImportRecordPreview> Deleted => Items.Where(item => item.Change == ImportChangeKind.Deleted).ToArray();
    public IReadOnlyList<ImportRecordPreview> Bound => Items.Where(item => item.Change == ImportChangeKind.Bound).ToArray();
}
