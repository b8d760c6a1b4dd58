using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

using Toolbox.Agent;

namespace Toolbox.Mcp;

/// <summary>
/// Launches a tool from installed.json when nothing is listening for it, then waits for it to
/// start serving. Only ever asked to start tools the launcher itself installed.
///
/// <para>
/// Both <c>TOOLBOX_LAUNCHED=1</c> and <c>TOOLBOX_AGENT=1</c> ride in the child environment,
/// unconditionally rather than only when <c>--background</c> was requested.
/// </para>
///
/// <para>
/// Stdin is redirected and closed, and stdout and stderr are drained rather than inherited: each
/// line is relayed to this bridge's log prefixed with the tool's id, so whatever a tool prints
/// stays visible without corrupting the stdio transport.
/// </para>
/// </summary>
internal static class Autostart
{
    private static readonly List<Process> Launched = new List<Process>();

    /// <summary>
    /// Returns the new handshake, or null when the tool is unknown to installed.json or never
    /// published one within <paramref name="wait"/> (and the reason is logged).
    /// </summary>
    public static async Task<HandshakeFile?> LaunchAndWaitAsync( string toolId, string handshakeDirectory, TimeSpan wait, bool background, CancellationToken ct )
    {
        using IDisposable? gate = await Handshake.AcquireGateAsync( handshakeDirectory, toolId, "launch", ct ).ConfigureAwait( false );

        // Rechecked under the gate: another process may have published a handshake while this one
        // waited for it.
        HandshakeFile? file = await Handshake.ReadLiveAsync( handshakeDirectory, toolId, ct ).ConfigureAwait( false );

        if (file is not null)
        {
            return file;
        }

        // The marker records a pid and start time, so a launch still in progress is seen even
        // before its handshake exists.
        string pending = Path.Combine( handshakeDirectory, ".locks", $"{AgentPaths.SanitizeToolId( toolId )}.launching" );

        if (HasPendingProcess( pending ))
        {
            Log.Line( $"{toolId} already has a starting process; waiting for its agent server." );

            return await WaitForHandshakeAsync( toolId, handshakeDirectory, wait, ct ).ConfigureAwait( false );
        }

        InstalledTool? tool = FindInstalled( toolId );

        if (tool is null)
        {
            Log.Line( $"{toolId} is not in installed.json, so there is nothing to start." );
            return null;
        }

        string exe = Path.Combine( tool.Path, tool.Exe );

        if (!File.Exists( exe ))
        {
            Log.Line( $"{exe} is missing. Reinstall {toolId} from the Toolbox launcher." );
            return null;
        }

        ProcessStartInfo start = new ProcessStartInfo( exe )
        {
            WorkingDirectory       = tool.Path,
            UseShellExecute        = false,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        };

        foreach (string argument in tool.Args)
        {
            start.ArgumentList.Add( argument );
        }

        if (background)
        {
            AddUnlessPresent( start, "--agent" );
            AddUnlessPresent( start, "--background" );
        }

        // Set on every launch, background or not.
        start.Environment["TOOLBOX_LAUNCHED"] = "1";
        start.Environment["TOOLBOX_AGENT"]    = "1";

        string? token = ReadLicenceToken();

        if (!string.IsNullOrWhiteSpace( token ))
        {
            start.Environment["TOOLBOX_LICENCE"] = token;
        }

        try
        {
            Process? process = Process.Start( start );

            if (process is null)
            {
                Log.Line( $"Windows did not start {exe}." );
                return null;
            }

            // Stores "pid|start ticks in UTC"; HasPendingProcess matches both, so a reused pid
            // after the tool exits is not taken for it.
            File.WriteAllText(
                pending,
                process.Id.ToString( CultureInfo.InvariantCulture ) + "|" + process.StartTime.ToUniversalTime().Ticks.ToString( CultureInfo.InvariantCulture ) );

            // The handle is kept for the life of the bridge.
            lock (Launched)
            {
                Launched.Add( process );
            }

            // Closing stdin sends end of input at once, so the tool never blocks waiting on a
            // console read.
            process.StandardInput.Close();

            process.OutputDataReceived += ( _, e ) => Forward( toolId, e.Data );
            process.ErrorDataReceived  += ( _, e ) => Forward( toolId, e.Data );

            // Both pipes are read asynchronously; an undrained pipe could fill up and block the
            // tool's writes.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            Log.Line( $"Started {toolId} as pid {process.Id.ToString( CultureInfo.InvariantCulture )}; waiting for its agent server." );
        }
        catch (Exception exc)
        {
            Log.Line( $"Windows refused to start {exe}.", exc );
            return null;
        }

        return await WaitForHandshakeAsync( toolId, handshakeDirectory, wait, ct ).ConfigureAwait( false );
    }

    /// <summary>
    /// Adds a switch the tool did not already state in its installed.json arguments, so the two
    /// cannot end up producing "--agent --agent" on a row that already has one.
    /// </summary>
    private static void AddUnlessPresent( ProcessStartInfo start, string argument )
    {
        if (start.ArgumentList.Any( a => string.Equals( a, argument, StringComparison.OrdinalIgnoreCase ) ))
        {
            return;
        }

        start.ArgumentList.Add( argument );
    }

    /// <summary>
    /// Passes one line of a launched tool's console output through to this bridge's own log,
    /// prefixed with the tool's id so it stays attributable when several tools are launched in one
    /// session. A blank line is dropped rather than forwarded as a bare "[toolId] ".
    /// </summary>
    private static void Forward( string toolId, string? line )
    {
        if (string.IsNullOrWhiteSpace( line ))
        {
            return;
        }

        Log.Line( $"[{toolId}] {line}" );
    }

    private static async Task<HandshakeFile?> WaitForHandshakeAsync( string toolId, string handshakeDirectory, TimeSpan wait, CancellationToken ct )
    {
        DateTime deadline = DateTime.UtcNow + wait;

        // Polls every 500 ms, so a 60 s wait makes at most about 120 reads; Task.Delay throws when
        // ct fires mid-wait.
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            HandshakeFile? file = await Handshake.ReadLiveAsync( handshakeDirectory, toolId, ct ).ConfigureAwait( false );

            if (file is not null)
            {
                return file;
            }

            await Task.Delay( 500, ct ).ConfigureAwait( false );
        }

        Log.Line( $"{toolId} did not publish a handshake within {wait.TotalSeconds.ToString( "0", CultureInfo.InvariantCulture )} s." );

        return null;
    }

    /// <summary>
    /// Takes the token from the environment when it is set there, and falls back to the account
    /// file otherwise. Finding none at all is not an error: the tool is then started without one.
    /// </summary>
    private static string? ReadLicenceToken()
    {
        string? fromEnv = Environment.GetEnvironmentVariable( "TOOLBOX_LICENCE" );

        // Whitespace-only values count as unset and fall through to the account file.
        if (!string.IsNullOrWhiteSpace( fromEnv ))
        {
            return fromEnv;
        }

        string account = AgentPaths.AccountFile();

        try
        {
            if (!File.Exists( account ))
            {
                return null;
            }

            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse( File.ReadAllText( account ) );

            // A token that exists but is not a string is treated as absent.
            return document.RootElement.TryGetProperty( "token", out System.Text.Json.JsonElement token ) && token.ValueKind == System.Text.Json.JsonValueKind.String
                ? token.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException exc)
        {
            Log.Line( $"{account} is not readable.", exc );
            return null;
        }
        catch (IOException exc)
        {
            Log.Line( $"{account} could not be read.", exc );
            return null;
        }
    }

    private static InstalledTool? FindInstalled( string toolId )
    {
        string file = AgentPaths.InstalledFile();

        try
        {
            if (!File.Exists( file ))
            {
                Log.Line( $"{file} does not exist yet, so no tool can be started." );
                return null;
            }

            InstalledRegistry? registry = McpJson.Deserialize<InstalledRegistry>( File.ReadAllText( file ) );

            // The lookup uses the dictionary's default comparer, so the id must match the key
            // exactly.
            return registry?.Tools.GetValueOrDefault( toolId );
        }
        catch (JsonException exc)
        {
            Log.Line( $"{file} is not readable.", exc );
            return null;
        }
        catch (IOException exc)
        {
            Log.Line( $"{file} could not be read.", exc );
            return null;
        }
    }

    private static bool HasPendingProcess( string path )
    {
        try
        {
            if (!File.Exists( path ))
            {
                return false;
            }

            string[] parts = File.ReadAllText( path ).Split( '|' );

            // NumberStyles.None rejects signs and spaces, so anything other than two bare numbers
            // means no pending launch.
            if (parts.Length != 2 ||
                !int.TryParse( parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int processId ) ||
                !long.TryParse( parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long startTicks ))
            {
                return false;
            }

            using Process process = Process.GetProcessById( processId );

            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no such process exists, so the launch
            // it recorded is over.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (IOException)
        {
            // When the marker or the process cannot be inspected, a launch is presumed under way
            // and the caller waits instead of starting another copy.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return true;
        }
    }
}
