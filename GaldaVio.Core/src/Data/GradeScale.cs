namespace GaldaVio.Core.Data;

/// <summary>School grades 1..5; a grade earns its distance from 3, so 5 gives 2 and 1 takes 2.</summary>
public static class GradeScale
{
    public static bool IsValid(int grade) => grade is >= 1 and <= 5;

    public static int GetContribution(int grade) => grade - 3;
}
