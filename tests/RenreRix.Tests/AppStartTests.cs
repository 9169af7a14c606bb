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
            return TestNet.TryConnect(1080);
        }, 120);
        var stream = client.GetStream();
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        Assert.Equal(new byte[] { 5, 0 }, await TestNet.ReadAsync(stream, 2));
        Assert.False(app.Process.HasExited);
    }
}
