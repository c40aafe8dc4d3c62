/*
 * Immutable record of a plugin setting's name, label, type and required flag.
 */
namespace GaldaVio.Core.Import;

public sealed record PluginSetting(
    string Name,
    string Label,
    PluginSettingType Type,
    bool Required);
