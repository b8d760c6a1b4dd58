using System.Text.Json;

namespace Toolbox.Mcp;

/// <summary>
/// One set of options for the tool's camelCase JSON and installed.json, matching names without
/// regard to case so a hand-edited file still reads.
/// </summary>
internal static class McpJson
{
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions( JsonSerializerDefaults.Web );

    public static T? Deserialize<T>( string json ) => JsonSerializer.Deserialize<T>( json, Options );
}
