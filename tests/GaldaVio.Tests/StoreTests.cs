/*
 * Tests GaldaVioStore as a whole: grades and their delayed accrual, balance operations, PIN
 * sessions, settings, subjects, match review and CSV export. Each test opens its own TestStore,
 * whose clock the tests move forward and which can be reopened from disk. The numbers follow one
 * grade scale: 5 is worth +2, 4 is +1, 3 is 0, 2 is -1 and 1 is -2. A grade accrues after the
 * delay, which is 7 days unless changed. The CSV import tests also use ImportCsv.
 */
using System.Text;
using GaldaVio.Core.Data;
using GaldaVio.Core.Import;

namespace GaldaVio.Tests;

public class StoreTests
{
    static readonly DateTimeOffset Now = TestStore.Now;
    static readonly DateOnly Today = DateOnly.FromDateTime(Now.DateTime);

    /// <summary>
    /// Reads the text, previews it, requires the preview to be confirmable and then confirms it,
    /// using the same time for both steps. The time defaults to the shared test time.
    /// </summary>
    internal static ImportResult ImportCsv(GaldaVioStore store, string csv, ImportRequest request, DateTimeOffset? now = null)
    {
        var input = CsvGradeReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(csv)));
        var preview = store.PreviewImport(request, input, now ?? Now);
        Assert.True(preview.CanConfirm);
        return store.ConfirmImport(preview, now ?? Now);
    }

    [Fact]
    public void NewDatabaseOpensAgainWithItsSettings()
    {
        using var t = new TestStore();
        // A fresh store uses the system theme, the green accent and Russian.
        Assert.Equal(new AppearanceSettings("system", "green", "ru"), t.Store.GetAppearance());
        t.Store.AddManualGrade(Today, "Maths", 5, Now);
        // After reopening, the PIN is still set but the session starts locked, and the grade is
        // still stored.
        t.Reopen();
        Assert.True(t.Store.Parent.IsConfigured);
        Assert.False(t.Store.Parent.IsUnlocked);
        Assert.Single(t.Store.GetOverview().Grades);
    }

    [Fact]
    public void PinUnlocksLocksAndLocksOutAfterFiveWrongTries()
    {
        using var t = new TestStore();
        var parent = t.Store.Parent;
        parent.Lock();
        // Changes need an unlocked session.
        Assert.Throws<UnauthorizedAccessException>(() => t.Store.AddManualGrade(Today, "Maths", 5, Now));
        Assert.Equal(PinAttempt.Success, parent.TryEnter("1234"));
        Assert.True(parent.IsUnlocked);
        // Four wrong tries leave an unlocked session open, but the fifth locks it. After that even
        // the right PIN is refused until a minute has passed.
        for (var i = 0; i < 4; i++) Assert.Equal(PinAttempt.Incorrect, parent.TryEnter("0000"));
        Assert.True(parent.IsUnlocked);
        Assert.Equal(PinAttempt.Incorrect, parent.TryEnter("0000"));
        Assert.False(parent.IsUnlocked);
        Assert.Equal(PinAttempt.Locked, parent.TryEnter("1234"));
        t.Clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(PinAttempt.Success, parent.TryEnter("1234"));
        // Moving the clock forward by the timeout with no activity locks the session.
        t.Clock.Advance(TimeSpan.FromMinutes(parent.TimeoutMinutes));
        Assert.False(parent.IsUnlocked);
    }

    [Fact]
    public void ChangedPinKeepsStoredSecretsReadable()
    {
        using var t = new TestStore();
        var parent = t.Store.Parent;
        var source = t.Store.TryConnectPlugin(PluginTests.Manifest(t.Folder), Now)!.Value;
        using var connection = SqliteDatabase.Connect(t.Path, Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite);
        // The label joins the importer id and the secret name with a NUL character; Write and Read
        // take the same two parts.
        var payload = parent.EncryptSecret(parent.SessionToken, source, "mesh\0token", "secret"u8);
        ImporterSecrets.Write(connection, null, source, "mesh", "token", payload);
        // The change fails when the two new PINs differ or when the current PIN is wrong.
        Assert.Equal(PinAttempt.Incorrect, parent.TryChangePin("1234", "5678", "5679"));
        Assert.Equal(PinAttempt.Incorrect, parent.TryChangePin("4321", "5678", "5678"));
        Assert.Equal(PinAttempt.Success, parent.TryChangePin("1234", "5678", "5678"));
        parent.Lock();
        Assert.Equal(PinAttempt.Incorrect, parent.TryEnter("1234"));
        Assert.Equal(PinAttempt.Success, parent.TryEnter("5678"));
        var stored = ImporterSecrets.Read(connection, null, source, "mesh", "token")!;
        // The secret written under the old PIN still decrypts after the change.
        Assert.Equal("secret"u8.ToArray(), parent.DecryptSecret(parent.SessionToken, source, "mesh\0token", stored));
    }

    [Fact]
    public void PendingGradeAccruesOnRefreshOnceItsDelayHasPassed()
    {
        using var t = new TestStore();
        var id = t.Store.AddManualGrade(Today, "Maths", 5, Now);
        // On day 6 the 5 is still pending with +2; on day 7 it accrues.
        var before = t.Store.Refresh(Now.AddDays(6));
        Assert.Equal((0L, 2L), (before.Balance, before.Pending));
        Assert.Equal(GradeState.Pending, before.Grades.Single(g => g.Id == id).State);
        var after = t.Store.Refresh(Now.AddDays(7));
        Assert.Equal((2L, 2L, 0L, 0L), (after.Balance, after.Earned, after.Spent, after.Pending));
        Assert.Equal(GradeState.Accrued, after.Grades.Single().State);
    }

    [Fact]
    public void ZeroDelayAccruesTheSameDay()
    {
        using var t = new TestStore();
        // With a delay of 0 the 1 accrues at once and takes the balance to -2. A negative delay is
        // refused.
        t.Store.SetDelayDays(0);
        t.Store.AddManualGrade(Today, "Maths", 1, Now);
        Assert.Equal(-2, t.Store.GetOverview().Balance);
        Assert.Throws<ArgumentOutOfRangeException>(() => t.Store.SetDelayDays(-1));
    }

    [Fact]
    public void EditAndDeleteOfAPendingGrade()
    {
        using var t = new TestStore();
        var id = t.Store.AddManualGrade(Today, "Maths", 5, Now);
        Assert.True(t.Store.TryEditManualGrade(id, Today, "Maths", 4, Now.AddDays(3), "better"));
        // A changed grade restarts the delay from the day of the edit.
        Assert.Equal(0, t.Store.Refresh(Now.AddDays(7)).Balance);
        Assert.Equal(1, t.Store.Refresh(Now.AddDays(10)).Balance);
        var other = t.Store.AddManualGrade(Today, "Art", 5, Now.AddDays(10));
        // The Art grade, deleted while still pending, never reaches the balance, and a second
        // delete fails.
        Assert.True(t.Store.TryDeleteManualGrade(other, Now.AddDays(11)));
        var overview = t.Store.Refresh(Now.AddDays(30));
        Assert.Equal((1L, 0L), (overview.Balance, overview.Pending));
        Assert.Equal(GradeState.Deleted, overview.Grades.Single(g => g.Id == other).State);
        Assert.False(t.Store.TryDeleteManualGrade(other, Now.AddDays(31)));
    }

    [Fact]
    public void EditOfAnAccruedGradeLeavesACorrectionToConfirm()
    {
        using var t = new TestStore();
        var id = t.Store.AddManualGrade(Today, "Maths", 5, Now);
        // The 5 accrues on day 7, bringing the balance to 2.
        t.Store.Refresh(Now.AddDays(7));
        Assert.True(t.Store.TryEditManualGrade(id, Today, "Maths", 2, Now.AddDays(8)));
        var overview = t.Store.Refresh(Now.AddDays(8));
        // Editing the grade to 2 leaves a correction of -3, from +2 to -1, that waits for
        // confirmation rather than being applied.
        Assert.Equal((2L, -3L), (overview.Balance, overview.Pending));
        var adjustment = t.Store.GetGradeDetails(id)!.PendingAdjustment!;
        Assert.Equal(-3, adjustment.Amount);
        Assert.NotNull(t.Store.TryConfirmAdjustment(id, adjustment, Now.AddDays(8)));
        // An adjustment can be confirmed only once; after it the balance is -1.
        Assert.Null(t.Store.TryConfirmAdjustment(id, adjustment, Now.AddDays(8)));
        overview = t.Store.GetOverview();
        Assert.Equal((-1L, -1L, 0L), (overview.Balance, overview.Earned, overview.Pending));
        Assert.Null(t.Store.GetPendingAdjustment(id));
    }

    [Fact]
    public void EarlyPayoutOfSelectedGrades()
    {
        using var t = new TestStore();
        var a = t.Store.AddManualGrade(Today, "Maths", 5, Now);
        var b = t.Store.AddManualGrade(Today, "Art", 4, Now);
        t.Store.AddManualGrade(Today, "Music", 5, Now);
        // The repeated id counts once: the 5 and the 4 give 2 + 1 = 3, while the Music 5 stays
        // pending with 2.
        var preview = t.Store.PreviewEarlyAccrual([a, b, a]);
        Assert.Equal((2, 3L), (preview.EligibleCount, preview.Amount));
        Assert.True(t.Store.TryConfirmEarlyAccrual(preview, Now));
        // The same preview cannot be confirmed twice.
        Assert.False(t.Store.TryConfirmEarlyAccrual(preview, Now));
        var overview = t.Store.GetOverview();
        Assert.Equal((3L, 2L), (overview.Balance, overview.Pending));
    }

    [Fact]
    public void SpendIsRefusedPastTheBalanceAndReversedOnce()
    {
        using var t = new TestStore();
        t.Store.SetDelayDays(0);
        t.Store.AddManualGrade(Today, "Maths", 5, Now);
        t.Store.AddManualGrade(Today, "Art", 5, Now);
        // The balance is 4 from two 5s, so spending 5 is refused, and spending 3 leaves 1.
        Assert.Null(t.Store.TrySpend(5, Now, "too much"));
        var spend = t.Store.TrySpend(3, Now, "ice cream")!.Value;
        var overview = t.Store.GetOverview();
        Assert.Equal((1L, 4L, 3L), (overview.Balance, overview.Earned, overview.Spent));
        // A blank reason is refused. A spend can be reversed only once, and the reversal is listed
        // first among the operations.
        Assert.Throws<ArgumentException>(() => t.Store.TryReverseSpend(spend, " ", Now));
        Assert.NotNull(t.Store.TryReverseSpend(spend, "returned", Now));
        Assert.Null(t.Store.TryReverseSpend(spend, "again", Now));
        overview = t.Store.GetOverview();
        Assert.Equal((4L, 0L), (overview.Balance, overview.Spent));
        var operations = t.Store.GetOperations();
        Assert.True(operations.Single(o => o.Id == spend).IsReversed);
        Assert.Equal(OperationKind.SpendReversal, operations.First().Kind);
    }

    [Fact]
    public void SettingsAreKept()
    {
        using var t = new TestStore();
        // The fourth value is the date format code.
        t.Store.SetAppearance(new("dark", "blue", "en", "iso"));
        // Spaces around the name are trimmed.
        t.Store.SetChildName("  Masha ");
        t.Store.SetDelayDays(3);
        t.Store.Parent.SetTimeoutMinutes(15);
        // An unknown theme name is refused.
        Assert.Throws<ArgumentException>(() => t.Store.SetAppearance(new("neon", "blue", "en")));
        t.Reopen();
        Assert.Equal(new AppearanceSettings("dark", "blue", "en", "iso"), t.Store.GetAppearance());
        Assert.Equal(("Masha", 3, 15), (t.Store.GetChildName(), t.Store.GetDelayDays(), t.Store.Parent.TimeoutMinutes));
    }

    [Fact]
    public void SubjectsAreCreatedRenamedMovedAndDeleted()
    {
        using var t = new TestStore();
        t.Store.AddManualGrade(Today, "maths", 5, Now);
        var created = t.Store.CreateSubject("Algebra");
        var maths = t.Store.GetSubjectCatalog().Single(s => s.Name == "maths");
        Assert.True(t.Store.TryRenameSubject(maths.Id, "Maths"));
        // A subject whose alias still carries a grade cannot be deleted. Once the alias moves to
        // Algebra, the grade shows under Algebra and "maths" can be deleted.
        Assert.False(t.Store.TryDeleteSubject(maths.Id));
        var alias = maths.Aliases.Single();
        Assert.True(t.Store.TryMoveSubjectAlias(alias.Id, maths.Id, created));
        Assert.Equal("Algebra", t.Store.GetOverview().Grades.Single().Subject);
        Assert.True(t.Store.TryDeleteSubject(maths.Id));
        Assert.Equal(["Algebra"], t.Store.GetSubjects());
    }

    /// <summary>
    /// Adds a manual 5 and imports the same day, subject and value from a new source, which opens
    /// one potential match. Returns the match id, with the imported grade as the disputed one and
    /// the manual grade as the candidate.
    /// </summary>
    static long OpenMatch(TestStore t, out long manual, out long imported)
    {
        manual = t.Store.AddManualGrade(Today, "Maths", 5, Now);
        var result = ImportCsv(t.Store, $"date;subject;grade;external_id;comment\n{Today:yyyy-MM-dd};Maths;5;e1;\n",
            new ImportRequest(ImportMode.Partial, NewSourceName: "School"));
        Assert.Equal(1, result.PotentialMatchCount);
        var review = t.Store.GetMatchReview();
        var match = review.Matches.Single();
        imported = match.DisputedId;
        Assert.Equal(manual, match.CandidateId);
        return match.Id;
    }

    [Fact]
    public void MatchResolvedAsDistinctLetsBothAccrue()
    {
        using var t = new TestStore();
        var match = OpenMatch(t, out _, out var imported);
        Assert.True(t.Store.GetOverview().Grades.Single(g => g.Id == imported).IsDisputed);
        // While disputed, the imported grade does not accrue, so day 7 shows only the manual +2.
        // Once the match is resolved as distinct, the imported grade adds its own +2.
        Assert.Equal(2, t.Store.Refresh(Now.AddDays(7)).Balance);
        Assert.True(t.Store.TryResolveMatchAsDistinct(match, Now.AddDays(7)));
        Assert.Equal(4, t.Store.Refresh(Now.AddDays(7)).Balance);
        Assert.Empty(t.Store.GetMatchReview().Matches);
    }

    [Fact]
    public void MergedMatchCompensatesAndItsMainRecordCanChange()
    {
        using var t = new TestStore();
        var match = OpenMatch(t, out var manual, out var imported);
        t.Store.Refresh(Now.AddDays(7));
        var review = t.Store.GetMatchReview();
        var main = review.Grades[manual].Main;
        // Merges the imported grade into the manual one and keeps the current main record. Both
        // grades are 5, so no compensation is due.
        var merge = t.Store.PreviewMatchMerge(match, manual, [imported], main.Id, Now.AddDays(7))!;
        Assert.Equal(0, merge.Compensation);
        Assert.True(t.Store.TryConfirmMatchMerge(merge, Now.AddDays(7)));
        var overview = t.Store.Refresh(Now.AddDays(7));
        // One merged grade remains, holding the single +2, and no match is left open.
        Assert.Equal((2L, 0L, 0), (overview.Balance, overview.Pending, overview.OpenMatchCount));
        var grade = Assert.Single(overview.Grades);
        Assert.True(grade.IsMerged);
        Assert.Equal(["School"], t.Store.GetGradeDetails(manual)!.RelatedSources.Select(s => s.Name));

        // The school's record becomes the main one after it changed to a 3.
        ImportCsv(t.Store, $"date;subject;grade;external_id;comment\n{Today:yyyy-MM-dd};Maths;3;e1;\n",
            new ImportRequest(ImportMode.Partial, SourceId: t.Store.GetImportSources().Single().Id), Now.AddDays(8));
        // The re-imported 3 updates the school's record. Choosing that record as main turns the
        // grade into a 3 and leaves a -2 correction, from +2 to 0.
        var choices = t.Store.GetMainRecordChoices(manual)!;
        var school = choices.Records.Single(r => !r.IsManual);
        var change = t.Store.PreviewMainRecordChange(manual, school.Id, Now.AddDays(8))!;
        Assert.True(t.Store.TryConfirmMainRecordChange(change, Now.AddDays(8)));
        Assert.Equal(3, t.Store.GetOverview().Grades.Single().Value);
        Assert.Equal(-2, t.Store.GetGradeDetails(manual)!.PendingAdjustment!.Amount);
    }

    [Fact]
    public void ExportWritesBothReportsForThePeriod()
    {
        using var t = new TestStore();
        t.Store.SetDelayDays(0);
        t.Store.AddManualGrade(Today, "Maths", 5, Now, "=1+1");
        t.Store.AddManualGrade(Today.AddDays(-40), "Art", 4, Now);
        var folder = Directory.CreateDirectory(Path.Combine(t.Folder, "export")).FullName;
        // Exports only the period from yesterday to today in UTC, so the Art mark from 40 days
        // back falls outside it.
        var result = t.Store.ExportCsv(folder, Today.AddDays(-1), Today, timeZone: TimeZoneInfo.Utc);
        Assert.Equal(new CsvExportResult(1, 2), result);
        var marks = File.ReadAllLines(Path.Combine(folder, "marks.csv"));
        Assert.StartsWith("\uFEFFmark_id;date;subject", marks[0]);
        Assert.Contains(";Maths;Maths;5;manual;", marks[1]);
        // A comment starting with '=' is written with a leading apostrophe.
        Assert.EndsWith(";'=1+1", marks[1]);
        var operations = File.ReadAllLines(Path.Combine(folder, "operations.csv"));
        Assert.EndsWith(";accrual;1;3;2;2;3;;;", operations[2]);
        // When the files already exist and no overwrite flags are given, a new export throws.
        Assert.Throws<IOException>(() => t.Store.ExportCsv(folder));
        // Overwriting both files with no period set exports both marks.
        Assert.Equal(new CsvExportResult(2, 2), t.Store.ExportCsv(folder, overwrite: CsvExportFiles.Marks | CsvExportFiles.Operations));
    }
}
