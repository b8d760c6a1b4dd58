using System.Net;
using System.Net.Sockets;
using System.Text.Json;

using Toolbox.Mcp;

namespace Toolbox.Agent;

/// <summary>
/// Reads the handshake files tools publish and serialises launches across processes. A file is
/// only believed while its port answers, since a tool that crashed never deletes its own.
/// </summary>
internal static class Handshake
{
    public static async Task<bool> IsLiveAsync( HandshakeFile file, CancellationToken ct )
    {
        using TcpClient client = new TcpClient();

        try
        {
            await client.ConnectAsync( IPAddress.Loopback, file.Port, ct ).ConfigureAwait( false );
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null for a missing, unreadable or stale file; an unreadable one is logged rather than
    /// thrown, as a tool may be halfway through writing it.
    /// </summary>
    public static async Task<HandshakeFile?> ReadLiveAsync( string directory, string toolId, CancellationToken ct )
    {
        string path = AgentPaths.HandshakePath( directory, toolId );
        HandshakeFile? file;

        try
        {
            if (!File.Exists( path ))
            {
                return null;
            }

            file = McpJson.Deserialize<HandshakeFile>( await File.ReadAllTextAsync( path, ct ).ConfigureAwait( false ) );
        }
        catch (Exception exc) when (exc is JsonException or IOException)
        {
            Log.Line( $"{path} is not readable.", exc );
            return null;
        }

        return file is not null && await IsLiveAsync( file, ct ).ConfigureAwait( false ) ? file : null;
    }

    /// <summary>
    /// Holds directory/.locks/&lt;id&gt;.&lt;name&gt;.lock open with no sharing until disposed; another
    /// holder, in this process or another, waits here until it is released or ct fires.
    /// </summary>
    public static async Task<IDisposable> AcquireGateAsync( string directory, string toolId, string name, CancellationToken ct )
    {
        string locks = Path.Combine( directory, ".locks" );

        Directory.CreateDirectory( locks );

        string path = Path.Combine( locks, $"{AgentPaths.SanitizeToolId( toolId )}.{name}.lock" );

        while (true)
        {
            try
            {
                return new FileStream( path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None );
            }
            catch (IOException)
            {
                await Task.Delay( 100, ct ).ConfigureAwait( false );
            }
        }
    }
}
