using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

using Toolbox.Agent;

namespace Toolbox.Mcp;

/// <summary>
/// The MCP server on stdio. Requests are answered through the agent link as they come; two
/// background loops relay the tool's events and watch its list of functions, so a client hears of
/// a tool that restarted or came up late without asking.
/// </summary>
internal sealed class McpBridge : IDisposable
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds( 5 );

    public static string PollIntervalText => PollInterval.TotalSeconds.ToString( "0", CultureInfo.InvariantCulture );

    private readonly CliOptions _cli;
    private readonly AgentLink _link;
    private readonly McpServer _server;

    // The functions as last seen by the schema poll, as JSON; null until the first look.
    private string? _lastTools;

    // Where the event relay resumes, and the token of the tool run that seq belongs to.
    private long    _since;
    private string? _eventsToken;

    public McpBridge( CliOptions cli, AgentLink link )
    {
        _cli  = cli;
        _link = link;

        McpServerOptions options = new McpServerOptions
        {
            ServerInfo   = new Implementation { Name = "toolbox-mcp", Version = "1.0.0" },
            Capabilities = new ServerCapabilities { Tools = new ToolsCapability { ListChanged = true }, Logging = new LoggingCapability() },
            Handlers     = new McpServerHandlers { ListToolsHandler = ListToolsAsync, CallToolHandler = CallToolAsync }
        };

        _server = McpServer.Create( new StdioServerTransport( "toolbox-mcp" ), options );
    }

    /// <summary>
    /// Returns when stdin closes; throws OperationCanceledException when <paramref name="ct"/>
    /// fires. Either way both loops are stopped and awaited first.
    /// </summary>
    public async Task RunAsync( CancellationToken ct )
    {
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource( ct );

        Task events = RepeatAsync( RelayEventsAsync, stop.Token );
        Task poll   = RepeatAsync( PollSchemaAsync, stop.Token );

        try
        {
            await _server.RunAsync( ct ).ConfigureAwait( false );
        }
        finally
        {
            stop.Cancel();
            await Task.WhenAll( events, poll ).ConfigureAwait( false );
        }
    }

    public void Dispose()
    {
        _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private async ValueTask<ListToolsResult> ListToolsAsync( RequestContext<ListToolsRequestParams> request, CancellationToken ct )
    {
        // A tool that is down has no functions to offer; the poll announces them once it is up.
        List<Tool> tools = new List<Tool>();

        foreach (AgentFunction function in await FunctionsAsync( true, ct ).ConfigureAwait( false ))
        {
            Tool tool = new Tool { Name = function.Name, Description = function.Description };

            // Left alone, the schema stays the SDK's open {"type":"object"}.
            if (function.InputSchema is { } schema)
            {
                tool.InputSchema = schema;
            }

            tools.Add( tool );
        }

        return new ListToolsResult { Tools = tools };
    }

    private async ValueTask<CallToolResult> CallToolAsync( RequestContext<CallToolRequestParams> request, CancellationToken ct )
    {
        CallToolRequestParams call = request.Params!;
        HandshakeFile? file = await _link.EnsureAsync( ct, allowAutostart: true ).ConfigureAwait( false );
        AgentResult result;

        if (file is null)
        {
            result = AgentResult.Fail( "app_not_running", $"{_cli.ToolId} is not running.", true );
        }
        else
        {
            string callId = Guid.NewGuid().ToString( "N" );
            JsonObject args = JsonSerializer.SerializeToNode( call.Arguments ?? new Dictionary<string, JsonElement>(), McpJson.Options )!.AsObject();

            try
            {
                result = await _link.CallAsync( file, callId, call.Name, args, ct ).ConfigureAwait( false );
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The client gave up on the request (or the bridge is shutting down), so the tool
                // is told to stop too; the cancellation goes on up and no result is sent.
                await _link.CancelAsync( file, callId ).ConfigureAwait( false );
                throw;
            }
        }

        string text = result.Ok ? result.Result?.ToJsonString() ?? "null" : $"{result.Error?.Code}: {result.Error?.Message}";

        return new CallToolResult { IsError = !result.Ok, Content = new List<ContentBlock> { new TextContentBlock { Text = text } } };
    }

    /// <summary>
    /// Holds the tool's event stream open and relays each event as a log message; a restarted
    /// tool (a new token) counts its seq anew, so the stream then starts again from 0.
    /// </summary>
    private async Task RelayEventsAsync( CancellationToken ct )
    {
        HandshakeFile? file = await _link.EnsureAsync( ct ).ConfigureAwait( false );

        if (file is null)
        {
            return;
        }

        if (file.Token != _eventsToken)
        {
            _since       = 0;
            _eventsToken = file.Token;
        }

        await _link.StreamEventsAsync( file, _since, ev =>
        {
            // Kept as each event passes: a stream that breaks returns no seq to resume from.
            _since = Math.Max( _since, ev.Seq );

            return _server.SendNotificationAsync(
                NotificationMethods.LoggingMessageNotification,
                new LoggingMessageNotificationParams { Level = LoggingLevel.Info, Logger = _cli.ToolId, Data = JsonSerializer.SerializeToElement( ev, McpJson.Options ) },
                McpJsonUtilities.DefaultOptions,
                ct );
        }, ct ).ConfigureAwait( false );
    }

    private async Task PollSchemaAsync( CancellationToken ct )
    {
        string seen = JsonSerializer.Serialize( await FunctionsAsync( false, ct ).ConfigureAwait( false ), McpJson.Options );

        if (_lastTools is not null && seen != _lastTools)
        {
            await _server.SendNotificationAsync( NotificationMethods.ToolListChangedNotification, ct ).ConfigureAwait( false );
        }

        _lastTools = seen;
    }

    /// <summary>
    /// The tool's functions, none when it is down or does not answer, so tools/list and the poll
    /// see a missing tool alike.
    /// </summary>
    private async Task<List<AgentFunction>> FunctionsAsync( bool allowAutostart, CancellationToken ct )
    {
        HandshakeFile? file = await _link.EnsureAsync( ct, allowAutostart ).ConfigureAwait( false );
        DescribeResponse? described = file is null ? null : await _link.DescribeAsync( file, ct ).ConfigureAwait( false );

        return described?.Tools ?? new List<AgentFunction>();
    }

    /// <summary>
    /// Runs one round of a background loop every PollInterval until ct fires; a failed round is
    /// logged and tried again, since the tool may simply be restarting.
    /// </summary>
    private static async Task RepeatAsync( Func<CancellationToken, Task> round, CancellationToken ct )
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await round( ct ).ConfigureAwait( false );
            }
            catch (Exception exc)
            {
                if (!ct.IsCancellationRequested)
                {
                    Log.Line( "A background round with the tool failed; trying again.", exc );
                }
            }

            // WhenAny ends the wait early, without throwing, when ct fires.
            await Task.WhenAny( Task.Delay( PollInterval, ct ) ).ConfigureAwait( false );
        }
    }
}
