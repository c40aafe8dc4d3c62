using GaldaVio.Core.Data;

namespace GaldaVio.Tests;

/// <summary>A clock the tests move by hand; timestamps count in ticks.</summary>
sealed class ManualClock : TimeProvider
{
    long ticks = 1;
    public void Advance(TimeSpan span) => ticks += span.Ticks;
    public override long GetTimestamp() => ticks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
}

/// <summary>A store on a fresh database file in its own folder, unlocked with PIN 1234.</summary>
sealed class TestStore : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("galdavio-").FullName;
    public readonly ManualClock Clock = new();
    public GaldaVioStore Store;
    public static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.FromHours(3));

    public TestStore(bool unlock = true)
    {
        Store = GaldaVioStore.OpenOrCreate(Path, Clock);
        if (unlock) Assert.True(Store.Parent.TrySetInitialPin("1234", "1234"));
    }

    public string Path => System.IO.Path.Combine(Folder, "galdavio.sqlite");

    public void Reopen()
    {
        Store.Dispose();
        Store = GaldaVioStore.OpenOrCreate(Path, Clock);
    }

    public void Dispose()
    {
        Store.Dispose();
        Directory.Delete(Folder, true);
    }
}
