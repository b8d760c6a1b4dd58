using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Toolbox.Agent;

namespace Toolbox.Mcp;

/// <summary>
/// Names the tool this bridge drives and finds its way there on every use. A remembered handshake
/// is reused only while it is still live; otherwise the handshake file is read again, so a file
/// left behind after a crash is not trusted just because it was once good.
/// </summary>
internal sealed class AgentLink : IDisposable
{
    private CliOptions _cli;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _connectGate;
    private readonly string _handshakeDirectory;
    private HandshakeFile? _connection;

    public AgentLink( CliOptions cli )
    {
        _cli                = cli;
        // Ten minutes sits above the default 300000 ms call ceiling, so a long call is ended by
        // the tool's own timeout before this client gives up.
        _http               = new HttpClient { Timeout = TimeSpan.FromMinutes( 10 ) };
        _connectGate        = new SemaphoreSlim( 1, 1 );
        _handshakeDirectory = AgentPaths.HandshakeDirectory();
        ToolId              = _cli.ToolId;
    }

    public string ToolId { get; }

    /// <summary>
    /// Reads the handshake again and connects to the tool.
    /// </summary>
    /// <remarks>
    /// Serialised under a gate, so concurrent calls do not each start their own copy of the tool:
    /// the second caller reads the handshake the first one published and finds the tool already
    /// running.
    /// </remarks>
    public async Task<HandshakeFile?> EnsureAsync( CancellationToken ct, bool allowAutostart = false )
    {
        // Waiting on the gate honours ct, so a cancelled caller leaves without ever holding it,
        // and the finally below releases only a gate that was taken.
        await _connectGate.WaitAsync( ct ).ConfigureAwait( false );

        try
        {
            // A held handshake is probed before it is reused; one that no longer answers falls
            // through and the file is read again.
            if (_connection is { } held && await Handshake.IsLiveAsync( held, ct ).ConfigureAwait( false ))
            {
                return held;
            }

            // Cleared before the read so that a throw during the read or the launch leaves no
            // stale link behind.
            _connection = null;

            HandshakeFile? file = await Handshake.ReadLiveAsync( _handshakeDirectory, ToolId, ct ).ConfigureAwait( false );

            // Launching needs both the caller's consent and --autostart; a plain reconnect never
            // starts the tool.
            if (file is null && allowAutostart && _cli.Autostart)
            {
                file = await Autostart.LaunchAndWaitAsync( ToolId, _handshakeDirectory, TimeSpan.FromSeconds( 60 ), _cli.Background, ct ).ConfigureAwait( false );
            }

            if (file is not null)
            {
                Log.Line( $"Connected to {file.Tool} {file.Version} on port {file.Port.ToString( CultureInfo.InvariantCulture )}." );
            }

            // Stores null as well, so a missing tool is looked for afresh on the next call rather
            // than remembered.
            _connection = file;
            return file;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    public async Task<DescribeResponse?> DescribeAsync( HandshakeFile link, CancellationToken ct )
    {
        string? body = await GetAsync( link, "describe", ct ).ConfigureAwait( false );
        return body is null ? null : McpJson.Deserialize<DescribeResponse>( body );
    }

    public async Task<AgentResult> CallAsync( HandshakeFile link, string callId, string tool, JsonObject args, CancellationToken ct )
    {
        var request = new JsonObject
        {
            ["id"] = callId, ["tool"] = tool, ["args"] = args, ["timeoutMs"] = _cli.TimeoutMs
        };

        using HttpRequestMessage message = Build( link, HttpMethod.Post, "call" );

        message.Content = new StringContent( request.ToJsonString(), Encoding.UTF8, "application/json" );

        using HttpResponseMessage response = await _http.SendAsync( message, ct ).ConfigureAwait( false );

        // The body is read before the status check, even when it is then discarded.
        string body = await response.Content.ReadAsStringAsync( ct ).ConfigureAwait( false );

        if (!response.IsSuccessStatusCode)
        {
            // A non-success status becomes a failed result rather than an exception, so the caller
            // always gets an AgentResult back.
            return AgentResult.Fail( "internal", $"The tool answered {((int) response.StatusCode).ToString( CultureInfo.InvariantCulture )} for that call.", false );
        }

        try
        {
            // A body of JSON null deserialises to null and is reported as an empty result.
            return McpJson.Deserialize<AgentResult>( body ) ?? AgentResult.Fail( "internal", "The tool returned an empty call result.", false );
        }
        catch (JsonException exc)
        {
            Log.Line( "Unreadable call result.", exc );

            return AgentResult.Fail( "internal", "The tool returned an unreadable call result.", false );
        }
    }

    /// <summary>
    /// Best effort: the edit may simply have finished before the message landed, and a missing
    /// cancel is not reported as a tool call failure.
    /// </summary>
    public async Task CancelAsync( HandshakeFile link, string callId )
    {
        try
        {
            using HttpRequestMessage message = Build( link, HttpMethod.Post, "cancel" );

            message.Content = new StringContent( new JsonObject { ["id"] = callId }.ToJsonString(), Encoding.UTF8, "application/json" );

            using CancellationTokenSource cancelTimeout = new CancellationTokenSource( TimeSpan.FromSeconds( 5 ) );

            using HttpResponseMessage response = await _http.SendAsync( message, cancelTimeout.Token ).ConfigureAwait( false );
        }
        catch (Exception exc)
        {
            Log.Line( $"Cancel of {callId} did not reach the tool.", exc );
        }
    }

    /// <summary>
    /// Holds the SSE stream open and hands every well-formed event to <paramref name="onEvent"/>,
    /// returning the highest seq seen when the stream ends or <paramref name="ct"/> fires.
    /// </summary>
    public async Task<long> StreamEventsAsync( HandshakeFile link, long since, Func<AgentEvent, Task> onEvent, CancellationToken ct )
    {
        // When no event arrives, since is returned unchanged, so a resumed stream starts from the
        // same point.
        long last = since;

        using HttpRequestMessage message = Build( link, HttpMethod.Get, "events?since=" + since.ToString( CultureInfo.InvariantCulture ) );

        using HttpResponseMessage response = await _http.SendAsync( message, HttpCompletionOption.ResponseHeadersRead, ct ).ConfigureAwait( false );

        response.EnsureSuccessStatusCode();

        await using Stream stream = await response.Content.ReadAsStreamAsync( ct ).ConfigureAwait( false );
        using StreamReader reader = new StreamReader( stream, Encoding.UTF8 );

        while (!ct.IsCancellationRequested)
        {
            // Passing ct lets cancellation interrupt a read that is blocked waiting for the next
            // event.
            string? line = await reader.ReadLineAsync( ct ).ConfigureAwait( false );

            if (line == null)
            {
                return last;
            }

            // Only single-line "data: " fields are used; comments, event names and blank
            // separators are skipped.
            if (!line.StartsWith( "data: ", StringComparison.Ordinal))
            {
                continue;
            }

            AgentEvent? ev;

            try
            {
                ev = McpJson.Deserialize<AgentEvent>( line["data: ".Length..] );
            }
            catch (JsonException)
            {
                // A malformed event is dropped and the stream carries on.
                continue;
            }

            if (ev == null)
            {
                continue;
            }

            // Max keeps the value monotonic even when an event arrives out of order, e.g. seqs 7
            // then 5 leave 7.
            last = Math.Max( last, ev.Seq );

            await onEvent( ev ).ConfigureAwait( false );
        }

        return last;
    }

    public void Dispose()
    {
        _http.Dispose();
        _connectGate.Dispose();
    }

    /// <summary>
    /// A request that fails outright is the one case where the remembered link is dropped, so the
    /// next call pays for a handshake read; a tool that answers with an error is still connected
    /// and keeps its link.
    /// </summary>
    private async Task<string?> GetAsync( HandshakeFile link, string route, CancellationToken ct )
    {
        try
        {
            using HttpRequestMessage message = Build( link, HttpMethod.Get, route );

            using HttpResponseMessage response = await _http.SendAsync( message, ct ).ConfigureAwait( false );

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadAsStringAsync( ct ).ConfigureAwait( false );
        }
        catch (HttpRequestException)
        {
            // Only a transport failure drops the link; timeouts and cancellation propagate to the
            // caller unchanged.
            _connection = null;

            return null;
        }
    }

    private static HttpRequestMessage Build( HandshakeFile link, HttpMethod method, string route )
    {
        // BaseUrl joins with route by standard URI rules, so a base without a trailing slash loses
        // its last path segment.
        return new HttpRequestMessage( method, new Uri( link.BaseUrl, route ) )
        {
            Headers = { Authorization = new AuthenticationHeaderValue( "Bearer", link.Token ) }
        };
    }
}
