/*
 * Links an open match to its disputed record and its candidate by id.
 */
namespace GaldaVio.Core.Data;

public sealed record OpenGradeMatch(long Id, long DisputedId, long CandidateId);
