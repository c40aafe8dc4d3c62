/*
 * Describes one grade-source record, giving its id, root id, source, date, subject, value and
 * deleted flag.
 */
using System.Buffers;
using static GaldaVio.Core.Data.GaldaVioStore;

namespace GaldaVio.Core.Data;

public sealed record MatchSourceRecord(
    long Id,
    long RootId,
    string Source,
    bool IsManual,
    string ExternalId,
    DateOnly Date,
    string Subject,
    string OriginalSubject,
    int Value,
    bool IsDeleted,
    string Comment);
