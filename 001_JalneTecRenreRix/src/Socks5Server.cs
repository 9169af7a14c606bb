/*
 * Accepts TCP clients on every interface and runs each one through a SOCKS5 handshake on its own
 * task: method selection, an optional username/password check, a CONNECT request, and then two
 * pumps that copy bytes both ways until either side ends. RunAsync owns the listener and the
 * accept loop, and HandleClientAsync owns each client socket and its upstream socket. Connection
 * and byte counters are changed with Interlocked and read with Volatile, so other threads can poll
 * them. A per-address count kept under presenceLock turns overlapping connections from one address
 * into a single arrived event and a single left event.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalneTec.RenreRix;

/// <summary>A minimal SOCKS5 server: no-auth or username/password (RFC 1929) + TCP CONNECT only (no UDP, no
/// BIND). Handy as a standalone tunnel without downloading a full proxy tool. Clients connect in plaintext;
/// use an SSH tunnel or keep it on localhost for encryption in transit.</summary>
public class Socks5Server
{
    private readonly int port;
    /// <summary>
    /// A null or empty username turns authentication off, and the client must then offer method
    /// 0x00.
    /// </summary>
    private readonly string username;
    private readonly string password;
    private readonly Action<string> log;
    private TcpListener? listener;
    /// <summary>
    /// Incremented once for each accepted socket and never decreased, so it serves as both the
    /// connection id and the running total.
    /// </summary>
    private int connectionCounter;
    private int activeConnections;
    private long bytesUp;
    private long bytesDown;
    /// <summary>
    /// Counts open connections per remote address string; an entry is removed when its count
    /// reaches zero, so only addresses with live connections are kept.
    /// </summary>
    private readonly Dictionary<string, int> activePerClient = new();
    private readonly object presenceLock = new();

    /// <summary>"arrived" transitions (count 0 → 1) are signalled with true, "left" transitions (1 → 0)
    /// with false. Raised from a worker thread; subscribers are responsible for marshalling.</summary>
    public event Action<string, bool>? ClientPresenceChanged;

    public Socks5Server(int port, string username, string password, Action<string> log)
    {
        this.port = port;
        this.username = username;
        this.password = password;
        this.log = log;
    }

    public int ActiveConnections => Volatile.Read(ref activeConnections);
    public int TotalConnections => Volatile.Read(ref connectionCounter);
    public long BytesUp => Volatile.Read(ref bytesUp);
    public long BytesDown => Volatile.Read(ref bytesDown);
    /// <summary>
    /// Set on every arrival and not cleared when a client leaves; it stays null until the first
    /// connection.
    /// </summary>
    public string LastClientAddress { get; private set; }

    /// <summary>
    /// Client tasks are started with CancellationToken.None, so Task.Run never skips them, while
    /// the handler still receives the real token.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken);
                var id = Interlocked.Increment(ref connectionCounter);
                // The handler is not awaited, so the loop returns to accepting at once; open
                // tunnels are not awaited on shutdown and instead end through the shared token.
                _ = Task.Run(() => HandleClientAsync(client, id, cancellationToken), CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
        finally
        {
            // Stopping in finally frees the port whether the loop ended through cancellation or
            // through an exception.
            listener.Stop();
        }
    }

    /// <summary>
    /// For example, a second connection from the same address finds a count of 1, stores 2 and
    /// raises nothing; only the change from 0 to 1 raises true.
    /// </summary>
    private void ClientArrived(string clientAddress)
    {
        bool firstConnection;
        lock (presenceLock)
        {
            activePerClient.TryGetValue(clientAddress, out var count);
            activePerClient[clientAddress] = count + 1;
            firstConnection = count == 0;
        }
        LastClientAddress = clientAddress;
        // The event is raised outside the lock, so a slow subscriber does not hold up presence
        // bookkeeping for other connections.
        if (firstConnection)
        {
            ClientPresenceChanged?.Invoke(clientAddress, true);
        }
    }

    private void ClientLeft(string clientAddress)
    {
        bool lastConnection;
        lock (presenceLock)
        {
            // An address that has no entry is ignored, so an extra call cannot raise a second left
            // event.
            if (!activePerClient.TryGetValue(clientAddress, out var count))
            {
                return;
            }
            count--;
            if (count <= 0)
            {
                activePerClient.Remove(clientAddress);
            }
            else
            {
                activePerClient[clientAddress] = count;
            }
            lastConnection = count <= 0;
        }
        if (lastConnection)
        {
            ClientPresenceChanged?.Invoke(clientAddress, false);
        }
    }

    private async Task HandleClientAsync(TcpClient client, int id, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref activeConnections);
        // The address string is the presence key; if the remote end point is not an IPEndPoint,
        // all such clients share the key "?".
        var clientAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
        ClientArrived(clientAddress);
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            // Every length byte announces at most 255 bytes and every fixed read is 16 bytes or
            // fewer, so 262 bytes covers any single read.
            var buffer = new byte[262]; // enough for any field we read

            // --- greeting: VER | NMETHODS | METHODS... ---
            await stream.ReadExactlyAsync(buffer.AsMemory(0, 2), cancellationToken);
            if (buffer[0] != 0x05)
            {
                log($"Connection from {clientAddress} is not SOCKS5, dropping");
                return;
            }

            var methodCount = buffer[1];
            // The offered methods overwrite the start of the buffer; a count of zero reads nothing
            // and then fails the Contains check.
            await stream.ReadExactlyAsync(buffer.AsMemory(0, methodCount), cancellationToken);

            var requireAuth = !string.IsNullOrEmpty(username);
            // Only one method is acceptable: 0x02 when a username is set, otherwise 0x00. If the
            // client did not offer it, the reply 0xFF tells it that no method is acceptable.
            var chosenMethod = requireAuth ? (byte)0x02 : (byte)0x00;
            if (!buffer.AsSpan(0, methodCount).Contains(chosenMethod))
            {
                await stream.WriteAsync(new byte[] { 0x05, 0xff }, cancellationToken);
                return;
            }
            await stream.WriteAsync(new byte[] { 0x05, chosenMethod }, cancellationToken);

            // On failure, NegotiateUserPasswordAsync has already sent its failure status, so the
            // connection is simply dropped here.
            if (requireAuth && !await NegotiateUserPasswordAsync(stream, clientAddress, buffer, cancellationToken))
            {
                return;
            }

            // --- request: VER | CMD | RSV | ATYP | DST.ADDR | DST.PORT ---
            await stream.ReadExactlyAsync(buffer.AsMemory(0, 4), cancellationToken);
            var command = buffer[1];
            string host;
            switch (buffer[3])
            {
                case 0x01: // IPv4
                    await stream.ReadExactlyAsync(buffer.AsMemory(0, 4), cancellationToken);
                    host = new IPAddress(buffer.AsSpan(0, 4)).ToString();
                    break;
                case 0x03: // domain name
                {
                    await stream.ReadExactlyAsync(buffer.AsMemory(0, 1), cancellationToken);
                    var nameLength = buffer[0];
                    await stream.ReadExactlyAsync(buffer.AsMemory(0, nameLength), cancellationToken);
                    // The domain name is passed unresolved to ConnectAsync, which performs the
                    // name lookup.
                    host = Encoding.ASCII.GetString(buffer, 0, nameLength);
                    break;
                }
                case 0x04: // IPv6
                    await stream.ReadExactlyAsync(buffer.AsMemory(0, 16), cancellationToken);
                    host = new IPAddress(buffer.AsSpan(0, 16)).ToString();
                    break;
                default:
                    await SendReplyAsync(stream, 0x08 /* address type not supported */, cancellationToken);
                    return;
            }

            await stream.ReadExactlyAsync(buffer.AsMemory(0, 2), cancellationToken);
            // The port is big-endian; for example, the bytes 0x01 0xBB give 443.
            var destinationPort = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(0, 2));

            // The command is checked only after the address and port have been read, so the whole
            // request is consumed before the reply is written.
            if (command != 0x01) // CONNECT only
            {
                log($"Unsupported SOCKS5 command {command} from {clientAddress}");
                await SendReplyAsync(stream, 0x07 /* command not supported */, cancellationToken);
                return;
            }

            using var upstream = new TcpClient();
            try
            {
                // WaitAsync caps the name lookup and the TCP connect at 15 seconds. A timeout or a
                // refusal becomes reply 0x05, while cancellation falls through to the outer
                // handler.
                await upstream.ConnectAsync(host, destinationPort, cancellationToken).AsTask().WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log($"Failed to reach {host}:{destinationPort} for {clientAddress}: {ex.Message}");
                await SendReplyAsync(stream, 0x05 /* connection refused */, cancellationToken);
                return;
            }
            upstream.NoDelay = true;
            // Success is reported only after the upstream socket is connected, so the client sends
            // data only once there is somewhere to forward it.
            await SendReplyAsync(stream, 0x00 /* succeeded */, cancellationToken);

            var upstreamStream = upstream.GetStream();
            var pump1 = PumpAsync(stream, upstreamStream, isUp: true, cancellationToken);
            var pump2 = PumpAsync(upstreamStream, stream, isUp: false, cancellationToken);
            // Each pump ends on end of stream or on an error, and an error closes both streams, so
            // the other pump stops as well.
            await Task.WhenAll(pump1, pump2);
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
        catch (EndOfStreamException)
        {
            // client went away mid-handshake
        }
        catch (Exception ex)
        {
            log($"Connection error ({clientAddress}): {ex.Message}");
        }
        finally
        {
            // This runs on every exit path, including the early returns, so the decrement and
            // ClientLeft always balance the increment and ClientArrived at the top.
            client.Dispose();
            Interlocked.Decrement(ref activeConnections);
            ClientLeft(clientAddress);
        }
    }

    /// <summary>
    /// Counters grow only after each write succeeds, so bytes read but not delivered are not
    /// counted.
    /// </summary>
    private async Task PumpAsync(NetworkStream source, NetworkStream destination, bool isUp, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        try
        {
            while (true)
            {
                var read = await source.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    // A half-close is passed on, so the other direction can still finish its reply.
                    destination.Socket.Shutdown(SocketShutdown.Send);
                    break;
                }
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                if (isUp) Interlocked.Add(ref bytesUp, read);
                else Interlocked.Add(ref bytesDown, read);
            }
        }
        catch
        {
            // one side closed or failed: both are closed, so the other pump ends too
            source.Dispose();
            destination.Dispose();
        }
    }

    /// <returns>false if authentication failed (caller should drop the connection).</returns>
    private async Task<bool> NegotiateUserPasswordAsync(NetworkStream stream, string clientAddress, byte[] buffer, CancellationToken cancellationToken)
    {
        // Fields are read in RFC 1929 order: ULEN, username, PLEN, password. Each length is at
        // most 255, so the shared buffer is large enough.
        await stream.ReadExactlyAsync(buffer.AsMemory(0, 2), cancellationToken); // VER(0x01) | ULEN
        var usernameLength = buffer[1];
        await stream.ReadExactlyAsync(buffer.AsMemory(0, usernameLength), cancellationToken);
        var suppliedUsername = Encoding.ASCII.GetString(buffer, 0, usernameLength);

        await stream.ReadExactlyAsync(buffer.AsMemory(0, 1), cancellationToken); // PLEN
        var passwordLength = buffer[0];
        await stream.ReadExactlyAsync(buffer.AsMemory(0, passwordLength), cancellationToken);
        var suppliedPassword = Encoding.ASCII.GetString(buffer, 0, passwordLength);

        // Both values are compared as exact, case-sensitive strings; the status byte sent back is
        // 0x00 for success and 0x01 for failure.
        var success = suppliedUsername == username && suppliedPassword == password;
        await stream.WriteAsync(new byte[] { 0x01, (byte)(success ? 0x00 : 0x01) }, cancellationToken);
        if (!success)
        {
            log($"Authentication failed from {clientAddress}");
        }
        return success;
    }

    /// <summary>
    /// Builds a fixed 10-byte reply: version, reply code, reserved byte, address type 0x01 for
    /// IPv4, four address bytes and two port bytes.
    /// </summary>
    private static async Task SendReplyAsync(NetworkStream stream, byte replyCode, CancellationToken cancellationToken)
    {
        // Reply with a zero IPv4 bind address/port; SOCKS5 clients ignore these for CONNECT.
        await stream.WriteAsync(new byte[] { 0x05, replyCode, 0x00, 0x01, 0, 0, 0, 0, 0, 0 }, cancellationToken);
    }
}
