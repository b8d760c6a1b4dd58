/*
 * Checks Cli.Parse's three outcomes: a help switch anywhere gives no options and code 0, an
 * incomplete or malformed line gives no options and code 1, and a complete line gives options.
 */
namespace Toolbox.Mcp.Tests;

public class CliTests
{
    [Fact]
    public void ParseStartsOnlyOnACompleteLine()
    {
        foreach (string[] help in new[] { new[] { "--help" }, new[] { "--tool", "carkit", "-h" }, new[] { "/?" } })
        {
            Assert.Equal( new CliResult( null, 0 ), Cli.Parse( help ) );
        }

        // Refused lines are: an empty line, a line with no --tool, an unknown switch, a switch
        // missing its value, and a timeout that is zero or not a number.
        string[][] refused =
        {
            new string[0], new[] { "--autostart" }, new[] { "--tool", "carkit", "--verbose" }, new[] { "--tool" },
            new[] { "--tool", "carkit", "--timeout-ms" }, new[] { "--tool", "carkit", "--timeout-ms", "0" },
            new[] { "--tool", "carkit", "--timeout-ms", "soon" }
        };

        foreach (string[] line in refused)
        {
            Assert.Equal( new CliResult( null, 1 ), Cli.Parse( line ) );
        }

        // A repeated --tool keeps its last value, so mapkit replaces carkit.
        Assert.Equal(
            new CliOptions( "mapkit", true, 1500, true ),
            Cli.Parse( new[] { "--tool", "carkit", "--autostart", "--background", "--timeout-ms", "1500", "--tool", "mapkit" } ).Options );
        // Without --timeout-ms the timeout defaults to 300 000 ms, which is five minutes.
        Assert.Equal( 300_000, Cli.Parse( new[] { "--tool", "carkit" } ).Options!.TimeoutMs );
    }
}
