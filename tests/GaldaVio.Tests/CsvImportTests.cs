using System.Collections.Immutable;
using System.Text;
using GaldaVio.Core.Import;

namespace GaldaVio.Tests;

public class CsvImportTests
{
    static readonly DateTimeOffset Now = TestStore.Now;
    const string Header = "date;subject;grade;external_id;comment\n";

    /// <summary>
    /// Encodes the text as UTF-8 and reads it through a stream, the same way a file on disk is
    /// read.
    /// </summary>
    static GradeReadResult Read(string csv) => CsvGradeReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(csv)));

    [Fact]
    public void FirstImportOfANewFile()
    {
        using var t = new TestStore();
        // The file starts with a byte order mark, as the export writes it.
        var result = StoreTests.ImportCsv(t.Store, "\uFEFF" + Header + "2026-03-02;Maths;5;a1;test\n2026-03-03;Art;2;a2;\n",
            new ImportRequest(ImportMode.Partial, NewSourceName: "School"));
        // A Pending of 1 is the sum of both grades: the 5 adds 2 and the 2 takes 1.
        Assert.Equal((2, 1L), (result.NewCount, result.Pending));
        var grades = t.Store.GetOverview().Grades;
        Assert.Equal(["Art", "Maths"], grades.Select(g => g.Subject).Order());
        Assert.Equal("test", grades.Single(g => g.Subject == "Maths").Comment);
        Assert.Equal("School", Assert.Single(t.Store.GetImportSources()).Name);
    }

    [Fact]
    public void SecondFullImportUpdatesKeepsAndDeletes()
    {
        using var t = new TestStore();
        StoreTests.ImportCsv(t.Store, Header + "2026-03-02;Maths;5;a1;\n2026-03-03;Art;4;a2;\n2026-03-04;Music;5;a3;\n",
            new ImportRequest(ImportMode.Partial, NewSourceName: "School"));
        var source = t.Store.GetImportSources().Single().Id;
        // Full mode makes the file the whole truth for this source's records dated inside the
        // March period.
        var full = new ImportRequest(ImportMode.Full, SourceId: source, From: new(2026, 3, 1), To: new(2026, 3, 31));
        var result = StoreTests.ImportCsv(t.Store, Header + "2026-03-02;Maths;3;a1;\n2026-03-03;Art;4;a2;\n", full);
        // Maths changed from 5 to 3, so it counts as updated. Art stayed 4, so it is unchanged.
        // Music is missing from the file but dated inside the period, so it is deleted.
        Assert.Equal((0, 1, 1, 1), (result.NewCount, result.UpdatedCount, result.UnchangedCount, result.DeletedCount));
        var grades = t.Store.GetOverview().Grades;
        Assert.Equal(3, grades.Single(g => g.Subject == "Maths").Value);
        Assert.Equal(Core.Data.GradeState.Deleted, grades.Single(g => g.Subject == "Music").State);
        // Only Art's +1 is left pending: Maths at 3 adds nothing and the deleted Music counts for
        // nothing.
        Assert.Equal(1, t.Store.GetOverview().Pending);
    }

    [Fact]
    public void EveryFaultyRowIsReportedAndNothingIsImported()
    {
        using var t = new TestStore();
        // Row 2 has 30 February, row 3 a grade of 6 and row 4 a blank subject. Row 5 repeats
        // external id a1 from row 2.
        var input = Read(Header + "2026-02-30;Maths;5;a1;\n2026-03-02;Art;6;a2;\n2026-03-03; ;4;a3;\n2026-03-04;Music;5;a1;\n");
        Assert.False(input.CanImport);
        // Once any row has an error, the reader hands back no records at all.
        Assert.Empty(input.Records);
        Assert.Equal([(2, "invalid_date"), (3, "invalid_grade"), (4, "empty_subject")],
            input.Errors.Select(e => (e.LineNumber, e.Code)));
        var preview = t.Store.PreviewImport(new ImportRequest(ImportMode.Partial, NewSourceName: "School"), input, Now);
        Assert.False(preview.CanConfirm);
        // The preview, not the reader, catches the repeated id, and it names both lines that carry
        // it.
        Assert.Equal([2, 5], preview.Errors.Where(e => e.Code == "duplicate_external_id").Select(e => e.LineNumber));
        Assert.Empty(t.Store.GetOverview().Grades);
        Assert.Empty(t.Store.GetImportSources());
    }

    [Fact]
    public void ALineIsBoundToARecordThatHadNoExternalId()
    {
        using var t = new TestStore();
        StoreTests.ImportCsv(t.Store, Header + "2026-03-02;Maths;5;;\n", new ImportRequest(ImportMode.Partial, NewSourceName: "School"));
        var request = new ImportRequest(ImportMode.Partial, SourceId: t.Store.GetImportSources().Single().Id);
        var input = Read(Header + "2026-03-02;Maths;5;a1;\n");
        var candidate = Assert.Single(Assert.Single(t.Store.PreviewImport(request, input, Now).Items).BindingCandidates);
        var result = StoreTests.ImportCsv(t.Store, Header + "2026-03-02;Maths;5;a1;\n",
            request with { Bindings = ImmutableDictionary<int, long>.Empty.Add(2, candidate.RecordId) });
        Assert.Equal((1, 0), (result.BoundCount, result.NewCount));
        Assert.Single(t.Store.GetOverview().Grades);
    }

    /// <summary>
    /// The first row misnames a column and the second opens a quote that never closes. Either way
    /// the whole file yields exactly one error.
    /// </summary>
    [Theory]
    [InlineData("day;subject;grade\n2026-03-02;Maths;5\n", "invalid_header")]
    [InlineData("date;subject;grade\n\"2026-03-02;Maths;5\n", "invalid_file")]
    public void AnUnreadableFileIsOneError(string csv, string code) =>
        Assert.Equal(code, Assert.Single(Read(csv).Errors).Code);

    [Fact]
    public void AnExportedMarksFileReadsBack()
    {
        using var t = new TestStore();
        t.Store.AddManualGrade(new(2026, 3, 2), "Maths", 4, Now, "-note");
        var folder = Directory.CreateDirectory(Path.Combine(t.Folder, "out")).FullName;
        t.Store.ExportCsv(folder);
        using var file = File.OpenRead(Path.Combine(folder, "marks.csv"));
        var record = Assert.Single(CsvGradeReader.Read(file).Records);
        Assert.Equal(new ImportGradeRecord(2, new(2026, 3, 2), "Maths", 4, null, "-note"), record);
    }
}
