/*
 * Loads language packs and answers translation and help-text lookups for the desktop app, keeping
 * one process-wide catalog and a current language id. Localization is the static front end: Load
 * builds a LanguageCatalog from a folder's JSON files, SetLanguage picks a pack id and the
 * matching .NET culture, and Get, Format and ReadHelp read through the catalog. The catalog always
 * holds the embedded Russian pack. That pack is the reference each file pack is checked against
 * and the per-key fallback for missing strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GaldaVio.Core.Data;

namespace GaldaVio.Desktop;

internal sealed record LanguageChoice(string Id, string Name)
{
    /// <summary>
    /// Returns only the display name, so a list control bound to these choices shows the name and
    /// not the record's default text.
    /// </summary>
    public override string ToString()
        => Name;
}

internal static class Localization
{
    /// <summary>
    /// Before Load is called, the catalog has no folder and offers only the embedded Russian pack.
    /// </summary>
    private static LanguageCatalog catalog = new(null);

    internal static IReadOnlyList<LanguageChoice> Languages
        => catalog.Choices;

    internal static void Load(string instanceDirectory)
        => catalog = new(Path.Combine(instanceDirectory, "languages"));

    internal static void SetLanguage(string language)
    {
        // An unknown id becomes "ru", so Language always names a pack that exists in the catalog.
        Language = catalog.Resolve(language);
        // Looks for a culture whose name equals the pack id, ignoring case, and uses Russian if
        // none matches; a pack id like "de" maps to the neutral German culture.
        CultureInfo culture = CultureInfo.GetCultures(
            CultureTypes.NeutralCultures | CultureTypes.SpecificCultures)
            .FirstOrDefault(candidate => candidate.Name.Equals(
                Language, StringComparison.OrdinalIgnoreCase)) ?? CultureInfo.GetCultureInfo("ru");
        // Sets the defaults for threads started later as well as the culture of the calling
        // thread.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    internal static string Language { get; private set; } = "ru";

    internal static string Get(string key)
        => Localized(key) ?? key;

    internal static string? Localized(string key)
        => catalog.Lookup(Language, key);

    internal static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    internal static string ReadHelp()
        => catalog.ReadHelp(Language);
}

internal sealed partial class LanguageCatalog
{
    private const int MaxFileBytes = 1024 * 1024;
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly Regex Placeholder = new(
        @"\{\{|\}\}|\{([0-9]+)\}|[{}]", RegexOptions.NonBacktracking);
    internal const string HelpFallback = "Файл справки отсутствует. GaldaVio начисляет капитал за оценки; настройки и операции доступны родителю после ввода PIN.";

    private sealed record Pack(
        LanguageChoice Choice,
        IReadOnlyDictionary<string, string> Translations);

    private static readonly Pack Russian = ReadEmbeddedRussian();
    private readonly Dictionary<string, Pack> packs;
    private readonly string? directory;

    internal LanguageCatalog(string? directory = null)
    {
        this.directory = directory;
        List<Pack> valid = [];
        if (directory is not null)
        {
            try
            {
                // An I/O or access error while listing or reading stops the scan but keeps the
                // packs already parsed.
                foreach (string filePath in Directory.EnumerateFiles(directory, "*.json"))
                {
                    string? text = ReadFile(filePath);
                    // Each file is checked against the embedded Russian strings, so a file can
                    // only supply keys Russian already has, with the same placeholders.
                    Pack? pack = text is null ? null : Parse(text, Russian.Translations);
                    if (pack is not null)
                    {
                        valid.Add(pack);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException)
            {
            }
        }
        // When two files declare the same id, both are dropped rather than one winning
        // arbitrarily.
        packs = valid.GroupBy(pack => pack.Choice.Id, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        // A valid unique file with id "ru" replaces the embedded pack in the list; otherwise the
        // embedded one fills the slot.
        packs.TryAdd("ru", Russian);
        Choices = packs.Values.Select(pack => pack.Choice)
            .OrderBy(choice => choice.Id, StringComparer.Ordinal).ToArray();
    }

    internal IReadOnlyList<LanguageChoice> Choices { get; }

    internal string Resolve(string id)
    {
        return packs.ContainsKey(id) ? id : "ru";
    }

    internal IReadOnlyDictionary<string, string> Translations(string id)
        => packs[Resolve(id)].Translations;

    internal string? Lookup(string id, string key)
        => Translations(id).GetValueOrDefault(key) ?? Russian.Translations.GetValueOrDefault(key);

    internal string ReadHelp(string id)
        => HelpFile(Resolve(id))
            ?? (id != "ru" ? HelpFile("ru") : null)
            ?? HelpFallback;

    private string? HelpFile(string id)
    {
        if (directory is null)
        {
            return null;
        }
        string? text = ReadFile(Path.Combine(directory, id + ".help.md"));
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static Pack ReadEmbeddedRussian()
    {
        using Stream stream = typeof(LanguageCatalog).Assembly.GetManifestResourceStream(
            "GaldaVio.ru.json")!;
        using StreamReader reader = new(stream, Utf8);
        // Parsed with no reference, so every well-formed string entry is kept; an invalid embedded
        // pack is a startup error.
        return Parse(reader.ReadToEnd(), null)
            ?? throw new InvalidDataException("Invalid embedded Russian language.");
    }

    private static Pack? Parse(string text, IReadOnlyDictionary<string, string>? fallback)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            // Rejects any object with repeated property names, since JsonDocument would otherwise
            // accept them silently.
            if (root.ValueKind != JsonValueKind.Object || !UniqueProperties(root)
                || !root.TryGetProperty("id", out JsonElement id)
                || id.ValueKind != JsonValueKind.String
                || !AppearanceSettings.IsLanguageId(id.GetString())
                || !root.TryGetProperty("name", out JsonElement name)
                || name.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            string? displayName = name.GetString();
            // The display name must be 1 to 80 characters and not only whitespace; it is trimmed
            // when stored.
            if (displayName is null || displayName.Length is 0 or > 80
                || string.IsNullOrWhiteSpace(displayName)
                || !root.TryGetProperty("translations", out JsonElement values)
                || values.ValueKind != JsonValueKind.Object || !UniqueProperties(values))
            {
                return null;
            }
            Dictionary<string, string> translations = new(StringComparer.Ordinal);
            foreach (JsonProperty entry in values.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                string? value = entry.Value.GetString();
                // Skips one entry and keeps the rest: for example a value "{1} of {0}" is accepted
                // against Russian "{0} of {1}", but "{0}" against "{0} {1}" is dropped.
                if (value is null || string.IsNullOrWhiteSpace(value)
                    || Arguments(value) is not { } arguments
                    || fallback is not null
                    && (!fallback.TryGetValue(entry.Name, out string? expected)
                        || !Arguments(expected).SequenceEqual(arguments)))
                {
                    continue;
                }
                translations.Add(entry.Name, value);
            }
            return new(new(id.GetString()!, displayName.Trim()), translations);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static bool UniqueProperties(JsonElement element)
    {
        HashSet<string> keys = new(StringComparer.Ordinal);
        return element.EnumerateObject().All(entry => keys.Add(entry.Name));
    }

    /// <summary>
    /// Returns the placeholder indices sorted ordinally, with duplicates kept, or null when a lone
    /// brace appears; "{{x}} {2}{0}" yields ["0", "2"].
    /// </summary>
    private static IEnumerable<string>? Arguments(string text)
    {
        List<string> values = [];
        foreach (Match match in Placeholder.Matches(text))
        {
            // A match of length one is a single unpaired brace, which string.Format would reject
            // at run time.
            if (match.Length == 1)
            {
                return null;
            }
            if (match.Groups[1].Success)
            {
                values.Add(match.Groups[1].Value);
            }
        }
        return values.Order(StringComparer.Ordinal);
    }
}
