namespace Toolbox.Mcp;

/// <summary>
/// toolbox-mcp — the standalone MCP-stdio bridge. It parses its command-line options, logs the
/// settings it starts with, opens the agent link to the Toolbox app and runs the MCP bridge over
/// stdio until it is shut down.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var parsed = Cli.Parse(args);
        var options = parsed.Options;
        // A null Options means the command line was handled or rejected without starting, so the
        // process exits with the code Cli.Parse chose.
        if (options is null)
            return parsed.ExitCode;

        // The handler is registered before the link opens, so Ctrl+C during connection also
        // cancels the run.
        using var shutdown = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Ctrl+C / SIGINT: shut the MCP server down cleanly and stop, rather than letting the
            // process be killed mid-request.
            e.Cancel = true;
            shutdown.Cancel();
        };

        Log.Line($"toolbox-mcp starting for {options.ToolId} (autostart: {(options.Autostart ? "on" : "off")}, " +
                 $"background: {(options.Background ? "on" : "off")}, call timeout: {options.TimeoutMs} ms, " +
                 $"schema poll: {McpBridge.PollIntervalText} s).");

        using var link = new AgentLink(options);
        // The bridge uses the link, so it is created after it; using-declarations dispose in
        // reverse, so the bridge is disposed before the link.
        using var bridge = new McpBridge(options, link);
        try
        {
            await bridge.RunAsync(shutdown.Token).ConfigureAwait(false);
            // Reached when RunAsync returns without throwing; this is treated as a normal exit.
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Ctrl+C clean shutdown — a normal way for this process to end, not an error.
            return 0;
        }
        catch (Exception ex)
        {
            // An unexpected failure in the MCP bridge. Log it to stderr and exit non-zero rather
            // than letting the process die with an unhandled-exception dump.
            Log.Line("toolbox-mcp stopped.", ex);
            return 1;
        }
    }
}
