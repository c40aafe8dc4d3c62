using System.IO;
using System.Text;

namespace GaldaVio.Desktop;

internal sealed partial class LanguageCatalog
{
    /// <summary>
    /// Reads a language or help file as strict UTF-8 (a byte order mark is skipped). A missing,
    /// unreadable or larger than MaxFileBytes file, or one that is not valid UTF-8, gives null.
    /// </summary>
    private static string? ReadFile(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > MaxFileBytes)
            {
                return null;
            }
            using StreamReader reader = new(stream, Utf8, detectEncodingFromByteOrderMarks: false);
            string text = reader.ReadToEnd();
            return text.StartsWith('\uFEFF') ? text[1..] : text;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or DecoderFallbackException)
        {
            return null;
        }
    }
}
