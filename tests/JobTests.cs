using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Toolbox.Mcp.Tests;

/// <summary>
/// Each job as a user runs it: toolbox-mcp as a process behind an MCP client on stdio, the
/// stand-in app (stubs/) as the desktop tool, and a data folder of the test's own.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Four levels above the test binaries is taken as the root that holds stubs/.
    /// </summary>
    private static readonly string Root   = Path.GetFullPath( Path.Combine( AppContext.BaseDirectory, "../../../.." ) );
    private static readonly string Bridge = Path.Combine( AppContext.BaseDirectory, "toolbox-mcp" );
    private static readonly string App    = Path.Combine( Root, "stubs/toolbox-app/bin/Debug/net10.0/toolbox-app" );

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, process list
    /// and queues.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory( "toolbox-mcp-" ).FullName;
    private readonly List<Process> _apps = new List<Process>();
    private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
    private readonly ConcurrentQueue<JsonRpcNotification> _notes = new ConcurrentQueue<JsonRpcNotification>();

    public void Dispose()
    {
        foreach (Process app in _apps)
        {
            // Kill(true) takes the whole process tree down, and waiting for exit keeps the
            // folder's files out of use before it is deleted.
            app.Kill( true );
            app.WaitForExit();
        }

        Directory.Delete( _data, true );
    }

    [Fact]
    public async Task ServesOverStdioAndExitsWhenStdinCloses()
    {
        Process bridge = StartRaw();
        await bridge.StandardInput.WriteLineAsync( Initialize );

        // The first stdout line must be the reply to initialize, with nothing printed ahead of it.
        Assert.Contains( "\"serverInfo\":{\"name\":\"toolbox-mcp\"", await bridge.StandardOutput.ReadLineAsync() );

        // Closing stdin tells the bridge to stop. It must exit within ten seconds, with code 0 and
        // no further stdout.
        bridge.StandardInput.Close();
        Assert.True( bridge.WaitForExit( 10_000 ) );
        Assert.Equal( 0, bridge.ExitCode );
        Assert.Equal( string.Empty, await bridge.StandardOutput.ReadToEndAsync() );
        // The startup banner goes to stderr, which leaves stdout for protocol messages alone.
        Assert.StartsWith( "toolbox-mcp starting for carkit", await bridge.StandardError.ReadLineAsync() );
    }

    [Fact]
    public async Task ListsTheAppsFunctions()
    {
        await StartAppAsync();
        await using McpClient client = await ConnectAsync();

        // The comparison is ordered, so the tools must be listed in the app's own order.
        Assert.Equal( new[] { "echo", "add", "wait" }, (await client.ListToolsAsync()).Select( t => t.Name ) );
    }

    [Fact]
    public async Task CallsComeBackAsResultsOrErrors()
    {
        await using McpClient client = await ConnectAsync();
        // With no app running, the call still returns a result, flagged as an error, whose text
        // names the condition.
        Assert.Equal( "app_not_running: carkit is not running.", await CallAsync( client, "add", 2, 3, true ) );

        await StartAppAsync();
        Assert.Equal( "5", await CallAsync( client, "add", 2, 3, false ) );
        // A string where a number is expected comes back as an invalid_args error, not an
        // exception.
        Assert.StartsWith( "invalid_args:", await CallAsync( client, "add", "two", 3, true ) );
    }

    [Fact]
    public async Task CancelReachesTheAppAndNoResultIsSent()
    {
        await StartAppAsync();
        Process bridge = StartRaw();
        await bridge.StandardInput.WriteLineAsync( Initialize );
        await bridge.StandardInput.WriteLineAsync( """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"wait","arguments":{"ms":60000}}}""" );
        // The call.started event arrives as a notification on stdout and proves the app is already
        // working on request 2.
        await ReadUntilAsync( bridge, "call.started" );

        await bridge.StandardInput.WriteLineAsync( """{"jsonrpc":"2.0","method":"notifications/cancelled","params":{"requestId":2}}""" );
        // The app's cancelled event shows the cancellation reached it.
        await ReadUntilAsync( bridge, "\"code\":\"cancelled\"" );
        await bridge.StandardInput.WriteLineAsync( """{"jsonrpc":"2.0","id":3,"method":"ping"}""" );

        // Every line read up to the ping's reply is checked. The trailing comma keeps "id":2 from
        // matching a longer id such as 20.
        Assert.DoesNotContain( "\"id\":2,", await ReadUntilAsync( bridge, "\"id\":3," ) );
    }

    [Fact]
    public async Task RelaysEventsAcrossAnAppRestart()
    {
        Process app = await StartAppAsync();
        await using McpClient client = await ConnectAsync();
        await CallAsync( client, "echo", 1, 2, false );
        // Each echo ends with a call.finished logging notification, which Finished counts.
        await UntilAsync( () => Finished() == 1 );

        app.Kill();
        await StartAppAsync();
        await CallAsync( client, "echo", 1, 2, false );
        // A second finished event can only come from the restarted app, so the bridge must have
        // reattached to its events.
        await UntilAsync( () => Finished() == 2 );
    }

    [Fact]
    public async Task AnnouncesTheFunctionsOfAnAppThatCameUpLater()
    {
        await using McpClient client = await ConnectAsync();
        Assert.Empty( await client.ListToolsAsync() );

        await StartAppAsync();
        // The bridge announces the app's arrival with a tool-list-changed notification, with no
        // new request from the client.
        await UntilAsync( () => _notes.Any( n => n.Method == NotificationMethods.ToolListChangedNotification ) );
        Assert.Equal( 3, (await client.ListToolsAsync()).Count );
    }

    [Fact]
    public async Task ReconnectsToARestartedAppButNotToAFileLeftBehind()
    {
        Process app = await StartAppAsync();
        await using McpClient client = await ConnectAsync();
        Assert.Equal( "5", await CallAsync( client, "add", 2, 3, false ) );

        // Killed outright, the app leaves its handshake file behind.
        app.Kill();
        app.WaitForExit();
        // The leftover file names a port that no longer answers, so the bridge must report the app
        // as not running.
        Assert.StartsWith( "app_not_running:", await CallAsync( client, "add", 2, 3, true ) );

        await StartAppAsync();
        Assert.Equal( "5", await CallAsync( client, "add", 2, 3, false ) );
    }

    [Fact]
    public async Task AutostartLaunchesTheAppOnceEvenWhenCallsRace()
    {
        await InstallAsync();
        File.WriteAllText( Path.Combine( _data, "Toolbox/account.json" ), """{"token":"licence-from-account"}""" );
        await using McpClient client = await ConnectAsync( "--autostart", "--background" );

        // Two calls race while no app is running, and both must succeed.
        string[] sums = await Task.WhenAll( CallAsync( client, "add", 2, 3, false ), CallAsync( client, "add", 4, 5, false ) );

        Assert.Equal( new[] { "5", "9" }, sums );
        // Single fails if the app was launched twice, which proves only one launch happened.
        string started = Assert.Single( _log, l => l.StartsWith( "Started carkit as pid " ) );
        // The log line reads "Started carkit as pid N;", so the fifth word, without its semicolon,
        // is the pid. Recording it lets Dispose kill the launched app.
        _apps.Add( Process.GetProcessById( int.Parse( started.Split( ' ' )[4].TrimEnd( ';' ) ) ) );
        // ConnectAsync withholds TOOLBOX_LICENCE from the bridge, so the app seeing it shows the
        // launch set it itself.
        await UntilAsync( () => _log.Any( l => l.StartsWith( "[carkit] toolbox-app carkit listening" ) &&
            l.EndsWith( "switches: --tool carkit --agent --background; environment: TOOLBOX_LAUNCHED TOOLBOX_AGENT TOOLBOX_LICENCE" ) ) );
    }

    [Fact]
    public async Task AutostartRefusesAToolItCannotStart()
    {
        Directory.CreateDirectory( Path.Combine( _data, "Toolbox" ) );
        // carkit is installed at a path that does not exist, and mapkit is not installed at all.
        File.WriteAllText( Path.Combine( _data, "Toolbox/installed.json" ), """{"tools":{"carkit":{"path":"/nonexistent","exe":"toolbox-app"}}}""" );
        await using McpClient missingExe = await ConnectAsync( "--autostart" );
        await using McpClient notInstalled = await ConnectAsync( "--autostart", "--tool", "mapkit" );

        Assert.StartsWith( "app_not_running:", await CallAsync( missingExe, "add", 2, 3, true ) );
        Assert.StartsWith( "app_not_running:", await CallAsync( notInstalled, "add", 2, 3, true ) );
        Assert.Contains( "/nonexistent/toolbox-app is missing. Reinstall carkit from the Toolbox launcher.", _log );
        Assert.Contains( "mapkit is not in installed.json, so there is nothing to start.", _log );
    }

    private const string Initialize =
        """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""";

    /// <summary>
    /// Notifications without data.type are counted as not matching, because every step is
    /// null-conditional.
    /// </summary>
    private int Finished() => _notes.Count( n => n.Params?["data"]?["type"]?.GetValue<string>() == "call.finished" );

    /// <summary>
    /// Installs the stand-in as carkit, as a user would for --autostart; it also builds it.
    /// </summary>
    private async Task InstallAsync()
    {
        ProcessStartInfo start = new ProcessStartInfo( "bash", new[] { Path.Combine( Root, "stubs/install-app.sh" ), "carkit" } ) { RedirectStandardError = true };
        Process install = Start( start );
        // Stderr is read to its end before waiting for exit, so a full pipe cannot stall the
        // script.
        string output = await install.StandardError.ReadToEndAsync();

        await install.WaitForExitAsync();
        // The script's stderr becomes the failure message.
        Assert.True( install.ExitCode == 0, output );
    }

    private async Task<Process> StartAppAsync()
    {
        ProcessStartInfo start = new ProcessStartInfo( App, new[] { "--tool", "carkit" } ) { RedirectStandardOutput = true };
        Process app = Start( start );

        // The start line comes once the handshake file is written.
        await app.StandardOutput.ReadLineAsync();
        return app;
    }

    /// <summary>
    /// The bridge alone, for what a client library would hide: stdout's lines and the exit code.
    /// </summary>
    private Process StartRaw()
    {
        ProcessStartInfo start = new ProcessStartInfo( Bridge, new[] { "--tool", "carkit" } )
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        return Start( start );
    }

    /// <summary>
    /// Every process runs against the test's own data folder, and is killed when the test ends.
    /// </summary>
    private Process Start( ProcessStartInfo start )
    {
        // XDG_DATA_HOME makes the process keep its data in the test's folder.
        start.Environment["XDG_DATA_HOME"] = _data;
        Process process = Process.Start( start )!;
        _apps.Add( process );
        return process;
    }

    /// <summary>
    /// Later switches win, so a test's own --tool replaces carkit.
    /// </summary>
    private async Task<McpClient> ConnectAsync( params string[] switches )
    {
        StdioClientTransport transport = new StdioClientTransport( new StdioClientTransportOptions
        {
            Command              = Bridge,
            Arguments            = new[] { "--tool", "carkit" }.Concat( switches ).ToList(),
            EnvironmentVariables = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = _data, ["TOOLBOX_LICENCE"] = null },
            StandardErrorLines   = _log.Enqueue
        } );

        McpClientOptions options = new McpClientOptions();
        // Logging and tool-list-changed notifications are only queued, and tests inspect the queue
        // afterwards.
        options.Handlers.NotificationHandlers = new[] { NotificationMethods.LoggingMessageNotification, NotificationMethods.ToolListChangedNotification }
            .Select( method => new KeyValuePair<string, Func<JsonRpcNotification, CancellationToken, ValueTask>>( method, ( n, _ ) =>
            {
                _notes.Enqueue( n );
                return ValueTask.CompletedTask;
            } ) );

        return await McpClient.CreateAsync( transport, options );
    }

    private static async Task<string> CallAsync( McpClient client, string tool, object a, object b, bool isError )
    {
        // Arguments are always named a and b, whatever the tool.
        CallToolResult result = await client.CallToolAsync( tool, new Dictionary<string, object?> { ["a"] = a, ["b"] = b } );

        Assert.Equal( isError, result.IsError );
        // The result must hold exactly one text block, or Single throws.
        return ((TextContentBlock) result.Content.Single()).Text;
    }

    private static async Task<string> ReadUntilAsync( Process bridge, string wanted )
    {
        string read = string.Empty;

        while (!read.Contains( wanted ))
        {
            // Lines are joined without separators, and each read gives up after 20 seconds. End of
            // stream throws, carrying everything read so far.
            read += await bridge.StandardOutput.ReadLineAsync().WaitAsync( TimeSpan.FromSeconds( 20 ) ) ?? throw new EndOfStreamException( read );
        }

        // The returned text includes the line that matched.
        return read;
    }

    private static async Task UntilAsync( Func<bool> condition )
    {
        // The condition is polled up to 200 times, 100 ms apart, which gives about 20 seconds
        // before the final assertion.
        for (int i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay( 100 );
        }

        Assert.True( condition() );
    }
}
