/*
 * Tests Handshake against a fresh temporary directory. ReadLiveAsync returns a tool's record only
 * while something still accepts connections on the port the record names. AcquireGateAsync holds a
 * second caller with the same tool and name until the first caller disposes its handle.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

using Toolbox.Agent;

namespace Toolbox.Mcp.Tests;

public class HandshakeTests
{
    [Fact]
    public async Task ReadLiveTrustsOnlyAFileWhosePortAnswers()
    {
        string directory = Directory.CreateTempSubdirectory( "handshake-" ).FullName;
        using TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
        listener.Start();
        int port = ((IPEndPoint) listener.LocalEndpoint).Port;
        // The record carries the tool, the live port and a token, and the token is what a
        // successful read returns.
        File.WriteAllText( Path.Combine( directory, "car_kit.json" ), JsonSerializer.Serialize( new { tool = "car kit", port, token = "t" } ) );

        Assert.Null( await Handshake.ReadLiveAsync( directory, "mapkit", CancellationToken.None ) );
        Assert.Equal( "t", (await Handshake.ReadLiveAsync( directory, "car kit", CancellationToken.None ))?.Token );

        // The tool is gone but its file is left behind.
        listener.Stop();
        // The file is still on disk, but its port no longer accepts connections, so the read gives
        // null.
        Assert.Null( await Handshake.ReadLiveAsync( directory, "car kit", CancellationToken.None ) );
        Directory.Delete( directory, true );
    }

    [Fact]
    public async Task GateLetsTheNextHolderInOnlyOnceReleased()
    {
        string directory = Directory.CreateTempSubdirectory( "gate-" ).FullName;
        IDisposable first = await Handshake.AcquireGateAsync( directory, "carkit", "launch", CancellationToken.None );
        Task<IDisposable> second = Handshake.AcquireGateAsync( directory, "carkit", "launch", CancellationToken.None );

        // After half a second the second caller still has not completed, which shows it is held
        // and not merely slow.
        await Task.Delay( 500 );
        Assert.False( second.IsCompleted );

        first.Dispose();
        (await second.WaitAsync( TimeSpan.FromSeconds( 5 ) )).Dispose();
        Directory.Delete( directory, true );
    }
}
