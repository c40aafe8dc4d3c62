/*
 * Checks desktop helpers that need no window. CalendarDateFormat shows and parses dates by format
 * code and language. HelpMarkdown splits help text into typed blocks or falls back when it meets
 * something it cannot show. LanguageCatalog loads language packs from a folder. The language test
 * writes its packs into a temporary folder and deletes it afterwards.
 */
using GaldaVio.Desktop;

namespace GaldaVio.Tests;

public class DesktopTests
{
    /// <summary>
    /// Each row gives a format code, how 31 December 2025 is shown in it, and a form of 1 February
    /// 2025 without leading zeros that must still parse.
    /// </summary>
    [Theory]
    [InlineData("dmy", "31.12.2025", "1.2.2025")]
    [InlineData("iso", "2025-12-31", "2025-2-1")]
    [InlineData("mdy", "12/31/2025", "2/1/2025")]
    public void DateFormatReadsAndShowsItsOwnOrder(string code, string shown, string lenient)
    {
        var format = new CalendarDateFormat(code, "ru");
        Assert.Equal(shown, format.Display(new DateOnly(2025, 12, 31)));
        // Spaces around the text are tolerated when parsing.
        Assert.Equal(new DateOnly(2025, 12, 31), format.TryParse(" " + shown + " "));
        Assert.Equal(new DateOnly(2025, 2, 1), format.TryParse(lenient));
        // A date written in another format's order is refused rather than reinterpreted.
        Assert.Null(format.TryParse(code == "iso" ? "31.12.2025" : "2025-12-31"));
        // 30 February written in the format's own order is refused.
        Assert.Null(format.TryParse(code == "iso" ? "2025-02-30" : code == "dmy" ? "30.02.2025" : "02/30/2025"));
    }

    [Fact]
    public void AutomaticDateFormatFollowsTheLanguage()
    {
        // Without a code the order follows the language: "ru" gives day-month-year and "en" gives
        // month-day-year.
        Assert.Equal("dmy", new CalendarDateFormat(null, "ru").Code);
        Assert.Equal("mdy", new CalendarDateFormat(null, "en").Code);
        // Times are shown after the date as 24-hour hours and minutes.
        Assert.Equal("13.12.2026 09:05", new CalendarDateFormat(null, "ru").Display(new DateTimeOffset(new DateTime(2026, 12, 13, 9, 5, 0, DateTimeKind.Local))));
    }

    [Fact]
    public void HelpMarkdownReadsItsBlocks()
    {
        var document = HelpMarkdown.ParseDocument(
            "# Title\n\nSome **bold** and *soft* `code`\ntext.\n\n- one\n- two\n\n1. first\n2) second\n\n" +
            "| A | B |\n|---|---|\n| 1 |\n| 2 | 3 |\n\n```\nx = 1\n```\n---\n## End");
        Assert.False(document.IsFallback);
        // The sample splits into eight blocks in this order: heading, paragraph, bullet list,
        // numbered list, table, code, rule, heading. The short table row "| 1 |" is padded, so
        // every row has two cells.
        Assert.Collection(document.Blocks,
            block => Assert.Equal(1, Assert.IsType<HelpHeading>(block).Level),
            block => Assert.Equal([new("Some "), new("bold", Bold: true), new(" and "), new("soft", Italic: true), new(" "), new("code", Code: true), new(" text.")],
                Assert.IsType<HelpParagraph>(block).Inlines),
            block => Assert.False(Assert.IsType<HelpList>(block).Ordered),
            block => Assert.Equal(["1.", "2)"], Assert.IsType<HelpList>(block).Items.Select(item => item.Marker)),
            block => Assert.All(Assert.IsType<HelpTable>(block).Rows, row => Assert.Equal(2, row.Cells.Count)),
            block => Assert.Equal(["x = 1"], Assert.IsType<HelpCode>(block).Lines),
            block => Assert.IsType<HelpRule>(block),
            block => Assert.Equal(2, Assert.IsType<HelpHeading>(block).Level));
        // Plain text drops emphasis marks, turns bullets into "•" and joins table cells with tabs.
        Assert.StartsWith("Title\n\nSome bold and soft code text.\n\n• one\n• two\n\n1. first\n2) second\n\nA\tB\n1\t\n2\t3",
            HelpMarkdown.ToPlainText(document.Blocks));
    }

    /// <summary>
    /// HTML, a quote, a nested list or an unclosed code fence each make the whole document fall
    /// back.
    /// </summary>
    [Theory]
    [InlineData("<b>html</b>")]
    [InlineData("> quote")]
    [InlineData("- item\n  - nested")]
    [InlineData("```\nnever closed")]
    public void HelpMarkdownFallsBackOnWhatItCannotShow(string markdown) =>
        Assert.True(HelpMarkdown.ParseDocument(markdown).IsFallback);

    [Fact]
    public void LanguagePackRules()
    {
        var folder = Directory.CreateTempSubdirectory("galdavio-languages-").FullName;
        try
        {
            // A pack for "en" holds four translations. It sits next to two packs that both claim
            // id "de".
            File.WriteAllText(Path.Combine(folder, "en.json"), """
                {"id":"en","name":"English","translations":{"Save":"Save","GradeLabel":"Grade {0:N}","NoSuchKey":"x","ShownCount":"{1} of {0}"}}
                """);
            File.WriteAllText(Path.Combine(folder, "de.json"), """{"id":"de","name":"Deutsch","translations":{}}""");
            File.WriteAllText(Path.Combine(folder, "de2.json"), """{"id":"de","name":"Deutsch 2","translations":{}}""");
            File.WriteAllText(Path.Combine(folder, "en.help.md"), "# Help");
            var catalog = new LanguageCatalog(folder);
            // Neither "de" pack is offered, while "ru" is offered with no file in the folder.
            Assert.Equal(["en", "ru"], catalog.Choices.Select(choice => choice.Id));
            Assert.Equal("Save", catalog.Lookup("en", "Save"));
            // The pack's text, whose placeholder carries a format, is not used; the Russian text
            // comes back instead.
            Assert.Equal("Оценка {0}", catalog.Lookup("en", "GradeLabel"));
            // A key the catalog does not know yields null, even though the pack defines it.
            Assert.Null(catalog.Lookup("en", "NoSuchKey"));
            // Placeholders given in a different order are kept as written.
            Assert.Equal("{1} of {0}", catalog.Lookup("en", "ShownCount"));
            Assert.Equal("# Help", catalog.ReadHelp("en"));
            // With no help file for "ru", the fixed fallback text is returned.
            Assert.Equal(LanguageCatalog.HelpFallback, catalog.ReadHelp("ru"));
        }
        finally { Directory.Delete(folder, true); }
    }
}
