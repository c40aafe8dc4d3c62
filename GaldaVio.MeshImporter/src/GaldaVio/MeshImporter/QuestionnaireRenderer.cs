using System.Text.RegularExpressions;

namespace GaldaVio.MeshImporter;

internal static partial class QuestionnaireRenderer
{
    // Matches a `url=` attribute and captures its value.
    [GeneratedRegex(@"\burl\s*=\s*['""]?([^'""\s<>;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex UrlAttributeRegex();
}
