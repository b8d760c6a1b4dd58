// STAND-IN, not the product: plays a Toolbox desktop tool (a host program that is not rebuilt here)
// so that toolbox-mcp can be run and tested. It serves only the agent server of ../shared/design.md
// on 127.0.0.1, with three functions that compute from their input: echo, add and wait. It checks
// no licence and has no window or tray icon; --agent and --background are only reported.
//
//   toolbox-app --tool <id> [--agent] [--background]

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

using Toolbox.Agent;

int toolAt = Array.IndexOf( args, "--tool" );

if (toolAt < 0 || toolAt + 1 >= args.Length)
{
    Console.Error.WriteLine( "toolbox-app --tool <id> [--agent] [--background]" );
    return 1;
}

string toolId = args[toolAt + 1];
string token  = Convert.ToHexString( RandomNumberGenerator.GetBytes( 16 ) );

WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls( "http://127.0.0.1:0" );
WebApplication app = builder.Build();

// The event log: every event ever emitted, and a signal that completes when the next one arrives.
List<AgentEvent> events = new List<AgentEvent>();
TaskCompletionSource next = new TaskCompletionSource( TaskCreationOptions.RunContinuationsAsynchronously );
ConcurrentDictionary<string, CancellationTokenSource> running = new ConcurrentDictionary<string, CancellationTokenSource>();

void Emit( string type, object data )
{
    lock (events)
    {
        events.Add( new AgentEvent { Seq = events.Count + 1, Type = type, Data = JsonSerializer.SerializeToElement( data ) } );
        next.SetResult();
        next = new TaskCompletionSource( TaskCreationOptions.RunContinuationsAsynchronously );
    }
}

AgentFunction Function( string name, string description, string schema ) =>
    new AgentFunction { Name = name, Description = description, InputSchema = JsonSerializer.Deserialize<JsonElement>( schema ) };

DescribeResponse describe = new DescribeResponse
{
    Tool    = toolId,
    Version = "1.0.0",
    Tools   =
    {
        Function( "echo", "Returns its arguments.", """{"type":"object"}""" ),
        Function( "add", "Adds a and b.", """{"type":"object","properties":{"a":{"type":"number"},"b":{"type":"number"}},"required":["a","b"]}""" ),
        Function( "wait", "Waits ms milliseconds.", """{"type":"object","properties":{"ms":{"type":"integer"}},"required":["ms"]}""" )
    }
};

app.Use( async ( context, nextStep ) =>
{
    if (context.Request.Headers.Authorization != "Bearer " + token)
    {
        context.Response.StatusCode = 401;
        return;
    }

    await nextStep( context );
} );

app.MapGet( "/describe", () => describe );

app.MapPost( "/call", async ( CallRequest call ) =>
{
    using CancellationTokenSource cancel = new CancellationTokenSource();
    running[call.Id] = cancel;
    Emit( "call.started", new { id = call.Id, tool = call.Tool } );

    AgentResult result = await RunAsync( call, cancel.Token ) with { Id = call.Id };

    running.TryRemove( call.Id, out _ );
    Emit( "call.finished", new { id = call.Id, ok = result.Ok, code = result.Error?.Code } );
    return result;
} );

app.MapPost( "/cancel", ( CancelRequest request ) =>
{
    if (running.TryGetValue( request.Id, out CancellationTokenSource? cancel ))
    {
        cancel.Cancel();
    }
} );

app.MapGet( "/events", async ( HttpContext context, long since ) =>
{
    context.Response.ContentType = "text/event-stream";

    // Ends when the client goes or the app stops, so a shutdown is not held up by open streams.
    using CancellationTokenSource end = CancellationTokenSource.CreateLinkedTokenSource( context.RequestAborted, app.Lifetime.ApplicationStopping );
    Task ended = Task.Delay( Timeout.Infinite, end.Token );

    while (!end.IsCancellationRequested)
    {
        AgentEvent[] pending;
        Task arrived;

        lock (events)
        {
            pending = events.Where( e => e.Seq > since ).ToArray();
            arrived = next.Task;
        }

        foreach (AgentEvent e in pending)
        {
            await context.Response.WriteAsync( $"data: {JsonSerializer.Serialize( e, JsonSerializerOptions.Web )}\n\n" );
            since = e.Seq;
        }

        await context.Response.Body.FlushAsync();
        await Task.WhenAny( arrived, ended );
    }
} );

await app.StartAsync();

int port = new Uri( app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() ).Port;
string handshake = AgentPaths.HandshakePath( AgentPaths.HandshakeDirectory(), toolId );

// Written whole, then moved into place, so a reader never sees half a file.
Directory.CreateDirectory( AgentPaths.HandshakeDirectory() );
File.WriteAllText( handshake + ".tmp", JsonSerializer.Serialize( new HandshakeFile { Tool = toolId, Version = describe.Version, Port = port, Token = token }, JsonSerializerOptions.Web ) );
File.Move( handshake + ".tmp", handshake, true );

string given = string.Join( " ", new[] { "TOOLBOX_LAUNCHED", "TOOLBOX_AGENT", "TOOLBOX_LICENCE" }.Where( v => !string.IsNullOrEmpty( Environment.GetEnvironmentVariable( v ) ) ) );
Console.WriteLine( $"toolbox-app {toolId} listening on 127.0.0.1:{port}; switches: {string.Join( " ", args )}; environment: {given}" );

// Ctrl+C and SIGTERM end the wait; the file goes first, so no one connects to a closing server.
await app.WaitForShutdownAsync();
File.Delete( handshake );
await app.StopAsync();
return 0;

static async Task<AgentResult> RunAsync( CallRequest call, CancellationToken cancel )
{
    double? Number( string name ) =>
        call.Args?[name] is JsonValue value && value.TryGetValue( out double number ) ? number : null;

    switch (call.Tool)
    {
        case "echo":
            return new AgentResult { Ok = true, Result = call.Args?.DeepClone() };

        case "add":
            return Number( "a" ) is double a && Number( "b" ) is double b
                ? new AgentResult { Ok = true, Result = a + b }
                : AgentResult.Fail( "invalid_args", "a and b must be numbers.", false );

        case "wait":
            if (Number( "ms" ) is not double ms)
            {
                return AgentResult.Fail( "invalid_args", "ms must be a number.", false );
            }

            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource( cancel ))
            {
                limit.CancelAfter( call.TimeoutMs );

                try
                {
                    await Task.Delay( TimeSpan.FromMilliseconds( ms ), limit.Token );
                    return new AgentResult { Ok = true, Result = ms };
                }
                catch (OperationCanceledException)
                {
                    return cancel.IsCancellationRequested
                        ? AgentResult.Fail( "cancelled", "The call was cancelled.", false )
                        : AgentResult.Fail( "timeout", $"The call ran past {call.TimeoutMs} ms.", true );
                }
            }

        default:
            return AgentResult.Fail( "unknown_tool", $"No function is named {call.Tool}.", false );
    }
}

internal sealed record CallRequest( string Id, string Tool, JsonObject? Args, int TimeoutMs );

internal sealed record CancelRequest( string Id );
