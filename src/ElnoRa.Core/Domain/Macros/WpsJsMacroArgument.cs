/*
 * Describes one positional argument, its declared type and its raw JSON value.
 */
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record WpsJsMacroArgument
{
    public int Position { get; init; }

    public string Name { get; init; } = "";

    public WpsJsArgumentType Type { get; init; }

    public JsonElement Value { get; init; }
}
