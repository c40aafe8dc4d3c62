using GaldaVio.Core.Data;

namespace GaldaVio.Tests;

public class StoreTests
{
    static readonly DateTimeOffset Now = TestStore.Now;
    static readonly DateOnly Today = DateOnly.FromDateTime(Now.DateTime);

    [Fact]
    public void NewDatabaseOpensAgainWithItsSettings()
    {
        using var t = new TestStore();
        Assert.Equal(new AppearanceSettings("system", "green", "ru"), t.Store.GetAppearance());
        Assert.Equal(7, t.Store.GetDelayDays());
        t.Store.AddManualGrade(Today, "Maths", 5, Now);
        t.Reopen();
        Assert.True(t.Store.Parent.IsConfigured);
        Assert.Single(t.Store.GetOverview().Grades);
    }

    [Fact]
    public void PendingGradeAccruesOnRefreshOnceItsDelayHasPassed()
    {
        using var t = new TestStore();
        var id = t.Store.AddManualGrade(Today, "Maths", 5, Now);
        var before = t.Store.Refresh(Now.AddDays(6));
        Assert.Equal((0L, 2L), (before.Balance, before.Pending));
        Assert.Equal(GradeState.Pending, before.Grades.Single(g => g.Id == id).State);
        var after = t.Store.Refresh(Now.AddDays(7));
        Assert.Equal((2L, 2L, 0L, 0L), (after.Balance, after.Earned, after.Spent, after.Pending));
        Assert.Equal(GradeState.Accrued, after.Grades.Single().State);
    }
}
