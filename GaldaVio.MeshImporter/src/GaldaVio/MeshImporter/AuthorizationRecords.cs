/*
 * Two immutable records: a sized module string and an id-label pair.
 */
namespace GaldaVio.MeshImporter;

internal sealed record QrMatrix(int Size, string Modules);

internal sealed record ChildChoice(string Id, string Label);
