using System.Net;
using System.Net.Sockets;

namespace RenreRix.Tests;

[Collection(Port1080.Name)]
public class AppStartTests
{
    [Fact]
    public async Task StartedAppStaysUpAndItsProxyAnswersASocks5Greeting()
    {
        using var app = new AppProcess();
        using var client = await TestNet.WaitFor(() =>
        {
            Assert.False(app.Process.HasExited, app.Output);
            var attempt = new TcpClient();
            try { attempt.Connect(IPAddress.Loopback, 1080); return attempt; }
            catch (SocketException) { attempt.Dispose(); return null; }
        }, 120);
        var stream = client.GetStream();
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        Assert.Equal(new byte[] { 5, 0 }, await TestNet.ReadAsync(stream, 2));
        Assert.False(app.Process.HasExited);
    }
}
