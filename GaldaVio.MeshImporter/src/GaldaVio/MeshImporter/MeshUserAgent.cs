namespace GaldaVio.MeshImporter;

/// <summary>
/// The User-Agent of every request: the importer's name and assembly version.
/// </summary>
internal static class MeshUserAgent
{
    internal static string Value() =>
        "GaldaVio.MeshImporter/" + (typeof(MeshUserAgent).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
}
