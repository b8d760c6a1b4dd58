using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Toolbox.Agent;

/// <summary>
/// Where a Toolbox tool and this bridge meet on disk. Both sides derive every path from the same
/// per-user data folder, so a bridge finds the files a tool wrote without being told where.
/// </summary>
internal static class AgentPaths
{
    // LocalApplicationData is $XDG_DATA_HOME (or ~/.local/share) on Linux.
    private static string Base() => Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Toolbox" );

    public static string HandshakeDirectory() => Path.Combine( Base(), "agent" );

    /// <summary>
    /// A tool writes this file and a bridge reads it, so both take its name from here.
    /// </summary>
    public static string HandshakePath( string directory, string toolId ) => Path.Combine( directory, SanitizeToolId( toolId ) + ".json" );

    public static string InstalledFile() => Path.Combine( Base(), "installed.json" );

    public static string AccountFile() => Path.Combine( Base(), "account.json" );

    /// <summary>
    /// Tool ids become file names, so anything that could leave the folder or break the name is
    /// replaced.
    /// </summary>
    public static string SanitizeToolId( string toolId ) =>
        string.Concat( toolId.Select( c => char.IsAsciiLetterOrDigit( c ) || c == '-' || c == '_' ? c : '_' ) );
}

/// <summary>
/// What a running tool publishes once its agent server listens: where it is and the bearer token
/// every request must carry.
/// </summary>
internal sealed class HandshakeFile
{
    public string Tool { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public int Port { get; init; }

    public string Token { get; init; } = string.Empty;

    /// <summary>
    /// Always loopback: the agent server is never reached through any other address.
    /// </summary>
    [JsonIgnore]
    public Uri BaseUrl => new Uri( $"http://127.0.0.1:{Port}/" );
}

internal sealed class DescribeResponse
{
    public string Tool { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public List<AgentFunction> Tools { get; init; } = new List<AgentFunction>();
}

internal sealed class AgentFunction
{
    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    /// <summary>
    /// Null when the tool states no schema; the bridge then offers an open object.
    /// </summary>
    public JsonElement? InputSchema { get; init; }
}

internal sealed record AgentResult
{
    public string Id { get; init; } = string.Empty;

    public bool Ok { get; init; }

    public JsonNode? Result { get; init; }

    public AgentError? Error { get; init; }

    /// <summary>
    /// The failed form; the bridge also builds it itself for failures the tool never saw.
    /// </summary>
    public static AgentResult Fail( string code, string message, bool retryable ) =>
        new AgentResult { Error = new AgentError( code, message, retryable ) };
}

internal sealed record AgentError( string Code, string Message, bool Retryable );

internal sealed class AgentEvent
{
    public long Seq { get; init; }

    public string Type { get; init; } = string.Empty;

    public JsonElement? Data { get; init; }
}
