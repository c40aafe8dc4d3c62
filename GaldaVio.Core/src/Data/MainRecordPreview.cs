/*
 * Describes grade sources and details, and builds a read-only preview of a change of a record's
 * main source from a ledger snapshot. Each public value of MainRecordPreview is recomputed from
 * that snapshot on every read, with no caching.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Text.Json;
using CsvHelper;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

public sealed record GradeSource(string Name, bool IsManual);

public sealed record GradeDetails(
    GradeSource MainSource,
    IReadOnlyList<GradeSource> RelatedSources,
    DateOnly? EligibleDate,
    long? PostedContribution,
    PendingAdjustment? PendingAdjustment);

public sealed class MainRecordPreview
{
    internal MainRecordPreview(GaldaVioStore owner, long session, GradeLedger.MainRecordChange snapshot)
    {
        Owner = owner;
        Session = session;
        Snapshot = snapshot;
    }

    internal GaldaVioStore Owner { get; }
    internal long Session { get; }
    internal GradeLedger.MainRecordChange Snapshot { get; }

    public MatchSourceRecord Previous => GradeLedger.ToMatchSource(Snapshot.Previous);

    public MatchSourceRecord NewMain => GradeLedger.ToMatchSource(Snapshot.Selected);

    public DateOnly? PreviousEligibleDate => GradeLedger.ParseMatchDate(Snapshot.Root.EligibleDate);

    public DateOnly? EligibleDate => GradeLedger.ParseMatchDate(Snapshot.Transition.Due);

    /// <summary>
    /// Reports Accrued whenever ImmediateAccrual has a value, overriding the transition's stored
    /// state.
    /// </summary>
    public GradeState State => ImmediateAccrual is null
        ? GaldaVioStore.ReadGradeState(Snapshot.Transition.State)
        : GradeState.Accrued;

    public bool IsDisputed => Snapshot.IsDisputed;

    public long Posted => Snapshot.Root.Actual;

    /// <summary>
    /// Derived from the new main source's value and its deleted flag.
    /// </summary>
    public long Target => GradeLedger.ObservationTarget(NewMain.Value, NewMain.IsDeleted);

    /// <summary>
    /// Compares the root's ledger entry against Target.
    /// </summary>
    public long? PendingAdjustment => GradeLedger.PendingDelta(Snapshot.Root, Target);

    /// <summary>
    /// Accrual is immediate only when the transition starts today and the record is not disputed,
    /// and the amount is then Target.
    /// </summary>
    public long? ImmediateAccrual => Snapshot.Transition.StartsToday && !IsDisputed
        ? Target
        : null;
}
