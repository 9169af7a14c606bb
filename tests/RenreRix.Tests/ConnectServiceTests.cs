/*
 * Tests ConnectService, which runs a SOCKS5 relay that the tests expect on port 1080 and
 * advertises itself over mDNS. The first test relays five bytes to a local echo listener. It then
 * checks the connected device address, the traffic counters and the log lines the service reports.
 * The second test browses "_renrerix._tcp" and checks the advertised port and TXT properties.
 */
using Haukcode.Mdns;
using JalneTec.RenreRix.Services;

namespace RenreRix.Tests;

/// <summary>
/// Both tests bind port 1080, so they join the collection that runs one test at a time.
/// </summary>
[Collection(Port1080.Name)]
public class ConnectServiceTests
{
    [Fact]
    public async Task RelaysADeviceAndReportsItsPresenceTrafficAndLog()
    {
        using var stop = new CancellationTokenSource();
        var echoPort = TestNet.StartEcho(stop.Token);
        var service = new ConnectService("9.9.9");
        try
        {
            service.Start();
            using (var client = await TestNet.WaitFor(() =>
                   {
                       // `.Result` wraps a refused connection in AggregateException; returning
                       // null makes WaitFor retry every 100 ms until the service listens.
                       try { return TestNet.SocksConnectAsync(ConnectService.DefaultPort, echoPort).Result; }
                       catch (AggregateException) { return null; }
                   }))
            {
                // The address is already set once the CONNECT reply has arrived, before any data
                // flows.
                Assert.Equal("127.0.0.1", service.ConnectedDeviceAddress);
                var stream = client.GetStream();
                await stream.WriteAsync("hello"u8.ToArray());
                Assert.Equal("hello"u8.ToArray(), await TestNet.ReadAsync(stream, 5));
            }
            // The relay notices the client's close asynchronously, so the counters are read only
            // after the connection has been torn down.
            await TestNet.WaitUntil(() => service.ConnectedDeviceAddress is null && service.ActiveConnections == 0);
            // The echo returns the same five bytes, so both counters are 5 whichever direction
            // each one counts.
            Assert.Equal(5, service.BytesUp);
            Assert.Equal(5, service.BytesDown);

            var log = service.DrainLog();
            Assert.Contains(log, line => line.EndsWith("Ready - waiting for a DMX Core to connect on port 1080"));
            Assert.Contains(log, line => line.EndsWith("DMX Core at 127.0.0.1 connected"));
            Assert.Contains(log, line => line.EndsWith("DMX Core at 127.0.0.1 disconnected"));
            // DrainLog empties what it returns, so a second call right after yields nothing.
            Assert.Empty(service.DrainLog());
        }
        finally
        {
            service.Dispose();
        }
    }

    [Fact]
    public async Task AdvertisesTheProxyForDevicesToBrowse()
    {
        var service = new ConnectService("9.9.9");
        using var browser = new MdnsBrowser("_renrerix._tcp");
        try
        {
            service.Start();
            browser.Start();
            // Matching the machine name and version 9.9.9 skips other advertisers of the same type
            // on the network.
            var found = await TestNet.WaitFor(() => browser.CurrentServices().FirstOrDefault(s =>
                s.InstanceName == Environment.MachineName && s.Properties.TryGetValue("version", out var v) && v == "9.9.9"));
            Assert.Equal(1080, found.Port);
            Assert.Equal("0", found.Properties["auth"]);
            Assert.Equal(Environment.MachineName, found.Properties["computer"]);
            Assert.True(service.AdvertisingOk);
            Assert.Contains(service.DrainLog(), line => line.Contains("Discoverable as " + Environment.MachineName));
        }
        finally
        {
            service.Dispose();
        }
    }
}
