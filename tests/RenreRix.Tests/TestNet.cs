/*
 * Gives the tests polling waits, free-port lookup, loopback connecting, an echo listener, bounded
 * exact reads and a minimal SOCKS5 client. WaitFor is the retry loop and WaitUntil adapts a bool
 * condition to it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RenreRix.Tests;

/// <summary>Waiting, a local echo listener and a SOCKS5 client for the tests.</summary>
internal static class TestNet
{
    /// <summary>
    /// Runs the probe synchronously every 100 ms until it yields non-null, and throws
    /// TimeoutException after the given seconds. A blocking probe delays the next try.
    /// </summary>
    public static async Task<T> WaitFor<T>(Func<T?> probe, int seconds = 30) where T : class
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            if (probe() is { } value) return value;
            await Task.Delay(100);
        }
        throw new TimeoutException("The condition was not met in " + seconds + " s");
    }

    public static Task WaitUntil(Func<bool> condition, int seconds = 30) =>
        WaitFor(() => condition() ? "" : null, seconds);

    public static int FreePort()
    {
        // Port 0 lets the OS pick. The listener is stopped again, so the port is free but could be
        // taken before the caller uses it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A client connected to the local port, or null while nothing listens there.</summary>
    public static TcpClient? TryConnect(int port)
    {
        var attempt = new TcpClient();
        try { attempt.Connect(IPAddress.Loopback, port); return attempt; }
        catch (SocketException) { attempt.Dispose(); return null; }
    }

    /// <summary>Echoes every connection's bytes back until the token is cancelled.</summary>
    public static int StartEcho(CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Stopping the listener on cancellation also ends an accept that is waiting.
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                _ = Task.Run(async () =>
                {
                    // Copying a stream into itself echoes every byte until the client closes or
                    // the token is cancelled.
                    using (client) await client.GetStream().CopyToAsync(client.GetStream(), token);
                }, token);
            }
        }, token);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        // ReadExactlyAsync fails if the stream ends early, and WaitAsync fails a silent peer after
        // 20 s instead of hanging.
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(20));
        return buffer;
    }

    /// <summary>Greets with no authentication and asks for a CONNECT to 127.0.0.1:targetPort.</summary>
    public static async Task<TcpClient> SocksConnectAsync(int proxyPort, int targetPort)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxyPort);
        var stream = client.GetStream();
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        Assert.Equal(new byte[] { 5, 0 }, await ReadAsync(stream, 2));
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(targetPort >> 8), (byte)targetPort });
        // Only the version and success code are checked; the remaining eight bytes hold the bound
        // address.
        Assert.Equal(new byte[] { 5, 0 }, (await ReadAsync(stream, 10))[..2]);
        return client;
    }
}
