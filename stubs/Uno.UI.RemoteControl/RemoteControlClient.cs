// Stand-in for the dev-server client Uno.UI.RemoteControl, which isn't served here: it connects to the
// dev server (or the stand-in in stubs/DevServer) over TCP and exchanges one JSON frame per line.
using System.Net.Sockets;
using Newtonsoft.Json;
using Uno.UI.RemoteControl.HotReload.Messages;

namespace Uno.UI.RemoteControl;

public sealed class ReceivedFrameEventArgs(Frame frame) : EventArgs
{
    public Frame Frame { get; } = frame;
}

public sealed class RemoteControlStatus(RemoteControlStatus.ConnectionState state)
{
    public enum ConnectionState
    {
        Connected,
    }

    public ConnectionState State { get; } = state;
}

public sealed class RemoteControlClient
{
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private StreamWriter? writer;

    private RemoteControlClient()
    {
    }

    public event EventHandler<ReceivedFrameEventArgs>? FrameReceived;

    public event EventHandler<RemoteControlStatus>? StatusChanged;

    /// <summary>
    /// Null unless the environment setting DEVSERVER_PORT names a port; otherwise a client that connects
    /// to DEVSERVER_HOST (localhost when unset) on a background task.
    /// </summary>
    public static RemoteControlClient? Initialize()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("DEVSERVER_PORT"), out var port))
        {
            return null;
        }
        var host = Environment.GetEnvironmentVariable("DEVSERVER_HOST") ?? "localhost";
        var client = new RemoteControlClient();
        _ = Task.Run(() => client.RunAsync(host, port));
        return client;
    }

    private async Task RunAsync(string host, int port)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port);
        using var reader = new StreamReader(tcp.GetStream());
        writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        StatusChanged?.Invoke(this, new RemoteControlStatus(RemoteControlStatus.ConnectionState.Connected));
        while (await reader.ReadLineAsync() is { } line)
        {
            if (JsonConvert.DeserializeObject<Frame>(line) is { } frame)
            {
                FrameReceived?.Invoke(this, new ReceivedFrameEventArgs(frame));
            }
        }
    }

    public async Task SendMessage(IMessage message)
    {
        var line = JsonConvert.SerializeObject(Frame.Create(message));
        await writeLock.WaitAsync();
        try
        {
            await (writer ?? throw new InvalidOperationException("Not connected to the dev server")).WriteLineAsync(line);
        }
        finally
        {
            writeLock.Release();
        }
    }
}
