/*
 * Drives Socks5Server with raw bytes on a fresh free port for each connection, collecting its log
 * lines in a queue. A greeting is version 5, a method count and the methods. Username/password
 * subnegotiation follows when method 2 is chosen. A request is version 5, command, reserved 0,
 * address type, address and a big-endian port. One token shared by the fixture stops every server,
 * echo listener and client when the test ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalneTec.RenreRix;

namespace RenreRix.Tests;

public sealed class Socks5ServerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test and calls Dispose after it, so cancelling here ends
    /// that test's servers and closes its clients.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly ConcurrentQueue<string> log = new();

    public void Dispose() => stop.Cancel();

    private async Task<NetworkStream> ConnectAsync(string username = "", string password = "")
    {
        var port = TestNet.FreePort();
        // The server task is not awaited. Its log lines go straight into the queue that the
        // assertions read.
        _ = new Socks5Server(port, username, password, log.Enqueue).RunAsync(stop.Token);
        // TryConnect returns null until the new server is accepting.
        var client = await TestNet.WaitFor(() => TestNet.TryConnect(port));
        stop.Token.Register(client.Dispose);
        return client.GetStream();
    }

    private static async Task<byte> RequestAsync(NetworkStream stream, byte command, byte[] address)
    {
        await stream.WriteAsync(new byte[] { 5, command, 0 }.Concat(address).ToArray());
        // A reply with an IPv4 bound address is 10 bytes: version, reply code, reserved, type,
        // four address bytes and two port bytes. Only the reply code is returned.
        var reply = await TestNet.ReadAsync(stream, 10);
        return reply[1];
    }

    /// <summary>
    /// Type 1 is IPv4, followed by the port high byte first; for example, port 8080 becomes 0x1F,
    /// 0x90.
    /// </summary>
    private static byte[] Ipv4(int port) => new byte[] { 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port };

    [Fact]
    public async Task DropsAConnectionThatIsNotSocks5()
    {
        var stream = await ConnectAsync();
        // A first byte of 4 is not SOCKS5, so the server closes the connection and the read
        // returns 0 at end of stream.
        await stream.WriteAsync(new byte[] { 4, 1 });
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Contains(log, line => line == "Connection from 127.0.0.1 is not SOCKS5, dropping");
    }

    [Fact]
    public async Task AnswersFfWhenNoOfferedMethodIsAcceptable()
    {
        var stream = await ConnectAsync();
        // The only method offered is 2, username/password, which a server with no credentials set
        // refuses with 0xFF.
        await stream.WriteAsync(new byte[] { 5, 1, 2 });
        Assert.Equal(new byte[] { 5, 0xff }, await TestNet.ReadAsync(stream, 2));
    }

    [Theory]
    [InlineData("secret", 0)]
    [InlineData("wrong", 1)]
    public async Task ChecksUsernameAndPassword(string password, byte status)
    {
        var stream = await ConnectAsync("user", "secret");
        // Of methods 0 and 2, a server with credentials answers with 2.
        await stream.WriteAsync(new byte[] { 5, 2, 0, 2 });
        Assert.Equal(new byte[] { 5, 2 }, await TestNet.ReadAsync(stream, 2));
        // Subnegotiation is version 1, username length 4, "user", password length, password. The
        // reply status is 0 on success and 1 on failure.
        await stream.WriteAsync(new byte[] { 1, 4 }.Concat("user"u8.ToArray()).Append((byte)password.Length)
            .Concat(Encoding.ASCII.GetBytes(password)).ToArray());
        Assert.Equal(new byte[] { 1, status }, await TestNet.ReadAsync(stream, 2));
        Assert.Equal(status != 0, log.Contains("Authentication failed from 127.0.0.1"));
    }

    [Fact]
    public async Task RefusesBindAndAnUnreachableTarget()
    {
        var stream = await ConnectAsync();
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        await TestNet.ReadAsync(stream, 2);
        // Command 2 is BIND. Reply code 7 means the command is not supported.
        Assert.Equal(7, await RequestAsync(stream, 2, Ipv4(80)));
        Assert.Contains(log, line => line == "Unsupported SOCKS5 command 2 from 127.0.0.1");

        stream = await ConnectAsync();
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        await TestNet.ReadAsync(stream, 2);
        // FreePort has already stopped its listener, so nothing accepts there and the server
        // answers reply code 5, connection refused.
        var closedPort = TestNet.FreePort();
        Assert.Equal(5, await RequestAsync(stream, 1, Ipv4(closedPort)));
        Assert.Contains(log, line => line.StartsWith($"Failed to reach 127.0.0.1:{closedPort} for 127.0.0.1"));
    }

    [Fact]
    public async Task ConnectsToADomainNameTarget()
    {
        var echoPort = TestNet.StartEcho(stop.Token);
        var stream = await ConnectAsync();
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        await TestNet.ReadAsync(stream, 2);
        var name = "localhost"u8.ToArray();
        // Address type 3 is a domain name: one length byte, the name bytes, then the big-endian
        // port.
        Assert.Equal(0, await RequestAsync(stream, 1,
            new byte[] { 3, (byte)name.Length }.Concat(name).Concat(new[] { (byte)(echoPort >> 8), (byte)echoPort }).ToArray()));
        await stream.WriteAsync("ping"u8.ToArray());
        Assert.Equal("ping"u8.ToArray(), await TestNet.ReadAsync(stream, 4));
    }
}
