/*
 * Immutable record that pairs a list of secret names with an optional identity namespace.
 */
using System.Collections.Immutable;

namespace GaldaVio.Core.Import;

public sealed record PluginAuthorization(
    ImmutableArray<string> Secrets,
    string? IdentityNamespace);
