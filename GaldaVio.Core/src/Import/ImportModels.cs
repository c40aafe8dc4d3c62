/*
 * Enums for import code: the import mode, errors from plugin imports and plugin discovery, change
 * kinds, and plugin setting types.
 */
using System.Collections.Immutable;

namespace GaldaVio.Core.Import;

public enum ImportMode { Partial, Full }

/// <summary>
/// Members take implicit values in declaration order, so inserting or reordering one changes the
/// numbers of every member after it.
/// </summary>
public enum PluginImportError
{
    Authorization,
    SourceUnavailable,
    InvalidSettings,
    FetchFailed,
    Timeout,
    InvalidResponse,
    IncompatibleProtocol,
    InternalError,
    Cancelled,
    ParentSessionEnded,
    Busy,
    SecretUnavailable,
    StopFailed,
    MatchLimitExceeded,
}

public enum ImportChangeKind { New, Updated, Unchanged, Deleted, Bound }

public enum PluginDiscoveryError
{
    InvalidManifest,
    DuplicateId,
    IncompatibleProtocol,
    InvalidPath,
    ExecutableUnavailable,
    DirectoryUnavailable,
}

public enum PluginSettingType { String, Secret, Integer, Boolean, File }
