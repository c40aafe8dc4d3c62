/*
 * Record of appearance choices plus a language-id format check.
 */
namespace GaldaVio.Core.Data;

public sealed record AppearanceSettings(
	string Theme,
	string Accent,
	string Language,
	string DateFormat = null)
{
	/// <summary>
	/// Needs 2–32 characters with a lowercase ASCII letter first, then only lowercase letters,
	/// digits or hyphens: "pt-br" passes, "En" fails.
	/// </summary>
	public static bool IsLanguageId(string id) =>
		id is not null
			&& id.Length is >= 2 and <= 32
			&& char.IsAsciiLetterLower(id[0])
			&& id.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '-');
}
