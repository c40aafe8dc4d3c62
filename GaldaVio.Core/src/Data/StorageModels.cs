/*
 * Three enums with implicit values counting from zero, so each enum's default is its first member.
 */
namespace GaldaVio.Core.Data;

public enum GradeState
{
    Pending,
    Accrued,
    Deleted,
}

public enum OperationKind
{
    Accrual,
    Adjustment,
    Spend,
    SpendReversal,
}

public enum PluginCycleStatus
{
    Imported,
    Pending,
    Cancelled,
    Failed,
    Stopped,
}
