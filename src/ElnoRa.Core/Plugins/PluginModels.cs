/*
 * Enums describing plugin parameters, operations, sources, validation state and version selection.
 * Each is numbered explicitly from 0, so the default values are Value, Unspecified, Text,
 * Official, Valid and CompatibleLatest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public enum PluginBooleanStyle
{
    Value = 0,
    Flag = 1
}

public enum PluginOperationType
{
    Unspecified = 0,
    ReadOnly = 1,
    Write = 2,
    Destructive = 3
}

public enum PluginParameterType
{
    Text = 0,
    Number = 1,
    Boolean = 2,
    File = 3,
    Folder = 4,
    Select = 5,
    Password = 6
}

public enum PluginSourceType
{
    Official = 0,
    Custom = 1,
    LocalUnsigned = 2
}

public enum PluginValidationStatus
{
    Valid = 0,
    Invalid = 1,
    PendingRemoval = 2,
    Unknown = 3
}

public enum PluginVersionPolicy
{
    CompatibleLatest = 0,
    Exact = 1
}
