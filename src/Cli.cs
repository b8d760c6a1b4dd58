using System.Globalization;

namespace Toolbox.Mcp;

/// <param name="ToolId">Toolbox tool to drive: toolbox, wardrobekit, carkit, mapkit.</param>
/// <param name="Autostart">
/// Launch the tool when it is not already running, and wait up to sixty seconds for it. Without
/// this a tool that is down is reported as app_not_running rather than started.
/// </param>
/// <param name="TimeoutMs">Per call ceiling in milliseconds, sent to the tool.</param>
/// <param name="Background">
/// Pass --agent --background when autostarting, so the app comes up windowless with just its tray
/// icon.
/// </param>
internal sealed record CliOptions(
    string ToolId,
    bool   Autostart,
    int    TimeoutMs,
    bool   Background );

internal sealed record CliResult( CliOptions? Options, int ExitCode );

internal static class Cli
{
    public static CliResult Parse( string[] args )
    {
        string? tool       = null;
        bool    autostart  = false;
        bool    background = false;
        int     timeoutMs  = 300_000;

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--tool":
                    // Breaking out of the switch with no value falls through to the
                    // unrecognised-argument refusal.
                    if (i + 1 >= args.Length) break;
                    tool = args[++i];
                    continue;

                case "--autostart":
                    autostart = true;
                    continue;

                case "--background":
                    background = true;
                    continue;

                case "--timeout-ms":
                    if (i + 1 >= args.Length) break;

                    // TryParse sets timeoutMs to 0 on failure, and that is refused too, so the
                    // 300000 ms default only holds when the flag is left out.
                    if (!int.TryParse( args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeoutMs ) || timeoutMs <= 0)
                    {
                        return Refuse( "--timeout-ms needs a positive number of milliseconds." );
                    }

                    continue;

                case "--help":
                case "-h":
                case "/?":
                    Usage( null );
                    // Help exits with code 0 and no options, which the caller must treat as a stop
                    // and not a start.
                    return new CliResult( null, 0 );
            }

            // Only reached by an unknown switch or a value-taking switch that has nothing after
            // it; every handled case uses continue.
            return Refuse( $"Unrecognised argument {args[i]}." );
        }

        if (string.IsNullOrWhiteSpace( tool ))
        {
            return Refuse( "--tool is required." );
        }

        // Repeated switches are not refused; the last --tool or --timeout-ms given wins.
        return new CliResult( new CliOptions( tool, autostart, timeoutMs, background ), 0 );
    }

    private static CliResult Refuse( string problem )
    {
        Usage( problem );
        return new CliResult( null, 1 );
    }

    public static void Usage( string? problem )
    {
        if (problem is not null)
        {
            // Usage is logged rather than printed to stdout, which carries JSON-RPC only.
            Log.Line( problem );
        }

        Log.Line( "toolbox-mcp --tool <id> [--autostart] [--background] [--timeout-ms N]" );
        Log.Line( string.Empty );
        Log.Line( "  --tool <id>      Toolbox tool to drive: toolbox, wardrobekit, carkit, mapkit." );
        Log.Line( "  --autostart      Launch the tool when it is not already running, and wait" );
        Log.Line( "                   up to 60 s for it. Without this a call fails with app_not_running." );
        Log.Line( "  --background     Launch it windowless, tray icon only. Ignored when the tool" );
        Log.Line( "                   is already open, and by a tool with no background mode." );
        Log.Line( "  --timeout-ms N   Per call ceiling sent to the tool. Default 300000." );
        Log.Line( string.Empty );
        Log.Line( "Speaks MCP over stdio. stdout is JSON-RPC only; all logging goes to stderr." );
    }
}
