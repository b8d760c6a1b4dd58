namespace Toolbox.Mcp;

/// <summary>
/// Every log line goes to stderr, because stdout carries the MCP transport's JSON-RPC only.
/// </summary>
internal static class Log
{
    public static void Line( string message )
    {
        Console.Error.WriteLine( message );
    }

    public static void Line( string message, Exception exc )
    {
        Console.Error.WriteLine( $"{message} {exc}" );
    }
}
