/*
 * Immutable snapshot of long totals, per-grade summaries and an open match count.
 */
namespace GaldaVio.Core.Data;

public sealed record GaldaVioOverview(
	long Balance,
	long Earned,
	long Spent,
	long Pending,
	IReadOnlyList<GradeSummary> Grades,
	int OpenMatchCount);
