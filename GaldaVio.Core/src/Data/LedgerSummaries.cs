namespace GaldaVio.Core.Data;

/// <summary>
/// A grade as exposed to callers, without the raw contribution total.
/// </summary>
/// <param name="Id">Unique identifier of the grade.</param>
/// <param name="Date">Date the grade was awarded.</param>
/// <param name="Subject">Subject the grade belongs to.</param>
/// <param name="Value">Score value.</param>
/// <param name="State">Current status of the grade.</param>
/// <param name="Comment">Optional user comment, or empty when none is set.</param>
/// <param name="IsManual">
/// Whether the grade was created manually (<c>true</c>) or imported from an external
/// source (<c>false</c>).
/// </param>
/// <param name="IsDisputed">
/// Whether the grade is flagged as disputed.
/// </param>
/// <param name="IsMerged">
/// Whether the grade was absorbed into a later merge, so its contribution now lives
/// under another grade.
/// </param>
public sealed record GradeSummary(
	long Id,
	DateOnly Date,
	string Subject,
	int Value,
	GradeState State,
	string Comment,
	bool IsManual,
	bool IsDisputed = false,
	bool IsMerged = false)
{
	/// <summary>
	/// Whether the grade has an open match.
	/// </summary>
	public bool HasOpenMatch { get; init; }

	/// <summary>
	/// The contribution this grade will earn once completed without being disputed, or
	/// <c>null</c> when the grade is disputed or not pending.
	/// </summary>
	public long? EarlyContribution =>
		this.State == GradeState.Pending && !this.IsDisputed
			? GradeScale.GetContribution(this.Value)
			: null;
}

/// <summary>
/// A disputed grade whose contribution was already counted in its subject's total, kept
/// aside so a completion or a merge can retract it.
/// </summary>
/// <param name="RevisionId">
/// Audit identifier of the grade state event that counted the contribution.
/// </param>
/// <param name="Amount">Contribution to retract.</param>
public sealed record PendingAdjustment(long RevisionId, long Amount);

/// <summary>
/// A grade as recorded at the end of an operation's edit or removal step, for audit only.
/// </summary>
/// <param name="Subject">Subject the grade belongs to.</param>
/// <param name="Date">Date the grade would be awarded.</param>
/// <param name="Value">Score value the grade would record.</param>
/// <param name="IsDeleted">Whether the grade no longer exists at all.</param>
public sealed record OperationGrade(string Subject, DateOnly Date, int Value, bool IsDeleted);

/// <summary>
/// When and for how much the original spend was recorded, kept on a recharge or a reversal
/// so a missing transaction is still traceable.
/// </summary>
/// <param name="PostedAt">When the original spend was recorded.</param>
/// <param name="Amount">Amount of the original spend, in cents.</param>
/// <param name="Comment">Comment of the original spend, possibly empty.</param>
public sealed record SpendDetails(DateTimeOffset PostedAt, long Amount, string Comment);

/// <summary>
/// An operation as exposed to callers, without the underlying, mutable edit state.
/// </summary>
/// <param name="Id">Unique identifier of the operation.</param>
/// <param name="PostedAt">Moment the operation was recorded.</param>
/// <param name="Kind">What the operation does to the balance.</param>
/// <param name="Amount">Amount in cents.</param>
/// <param name="Comment">Comment of the operation.</param>
/// <param name="Reason">Edit and removal notes, empty when none was given.</param>
/// <param name="ReversesId">Identifier of the operation a reversal undid, otherwise <c>null</c>.</param>
/// <param name="IsReversed">
/// Whether the operation has since been undone.
/// </param>
/// <param name="Grade">State of the linked grade, or <c>null</c>.</param>
/// <param name="OriginalSpend">
/// The original spend a recharge or a reversal refers to, otherwise <c>null</c>.
/// </param>
public sealed record OperationSummary(
	long Id,
	DateTimeOffset PostedAt,
	OperationKind Kind,
	long Amount,
	string Comment,
	string Reason,
	long? ReversesId,
	bool IsReversed,
	OperationGrade? Grade,
	SpendDetails? OriginalSpend);
