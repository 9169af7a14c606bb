/*
 * Tests UnitBrowser by announcing fake units on loopback with MdnsAdvertiser. The expected
 * behaviour is that units are kept only when the vendor matches in any letter case, and that
 * entries whose uuids differ only in case collapse into one. Units must be sorted by name and a
 * satellite must be linked to its main unit by uuid. Identify is checked against an HttpListener
 * and a raw IPv6 socket, and DiscoveredUnit.Summary against empty and full fields. UpdateService
 * is checked for a copy that is not installed.
 */
using System.Net;
using System.Net.Sockets;
using Haukcode.Mdns;
using JalneTec.RenreRix.Services;

namespace RenreRix.Tests;

public class UnitBrowserTests
{
    /// <summary>
    /// Each fake unit is an "_http._tcp" service on port 8080 with the given TXT properties.
    /// </summary>
    private static MdnsAdvertiser Announce(string instance, Dictionary<string, string> txt)
    {
        var advertiser = new MdnsAdvertiser(new ServiceProfile(instance, "_http._tcp", 8080, txt), IPAddress.Loopback);
        advertiser.Start();
        return advertiser;
    }

    [Fact]
    public async Task ListsJalneTecUnitsSortedWithTheirSatelliteResolved()
    {
        // The random suffix separates these units from real ones and other runs; every lookup
        // filters on it.
        var run = Guid.NewGuid().ToString("N")[..8];
        using var main = Announce("zeta-" + run, new() { ["vendor"] = "jalnetec", ["name"] = "Zeta " + run, ["uuid"] = "main-" + run, ["role"] = "main" });
        using var satellite = Announce("alpha-" + run, new()
        {
            ["vendor"] = "JalneTec", ["name"] = "Alpha " + run, ["uuid"] = "sat-" + run, ["role"] = "satellite",
            ["main"] = "MAIN-" + run, ["mainname"] = "announced name", ["host"] = "alpha",
        });
        // This twin repeats the satellite with a uuid that differs only in case, so it must not
        // add a third entry.
        using var twin = Announce("alpha2-" + run, new()
        {
            ["vendor"] = "jalnetec", ["name"] = "Alpha " + run, ["uuid"] = "SAT-" + run, ["role"] = "satellite",
            ["main"] = "MAIN-" + run, ["mainname"] = "announced name", ["host"] = "alpha",
        });
        // Vendor "acme" must be left out.
        using var other = Announce("other-" + run, new() { ["vendor"] = "acme", ["name"] = "Other " + run });
        using var browser = new UnitBrowser();
        browser.Start();
        Assert.True(browser.BrowsingOk);

        var units = await TestNet.WaitFor(() =>
        {
            var mine = browser.Current().Where(u => u.Name.EndsWith(run)).ToList();
            return mine.Count == 2 ? mine : null;
        });
        // Keys that differ only in case name one unit.
        await Task.Delay(1000);
        Assert.Equal(2, browser.Current().Count(u => u.Name.EndsWith(run)));
        Assert.Equal(new[] { "Alpha " + run, "Zeta " + run }, units.Select(u => u.Name));
        // The satellite's "main" value is the main uuid in other case, and the text uses the
        // discovered unit's name rather than the announced "mainname".
        Assert.Equal("Satellite of Zeta " + run, units[0].LinkedUnitText);
        Assert.Equal("Main Unit", units[1].LinkedUnitText);
        Assert.Equal("alpha", units[0].Host);
        // The URLs use the address the announcement came from and its port, not the "host"
        // property.
        Assert.Equal("http://127.0.0.1:8080/", units[0].WebUrl);
        Assert.Equal("http://127.0.0.1:8080/api/discovery/identify", units[0].IdentifyUrl);
    }

    [Fact]
    public async Task IdentifyReportsSuccessAnHttpErrorAndNoAnswer()
    {
        // The listener answers 200 only to a POST on /ok and 500 to anything else.
        var port = TestNet.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/ok" ? 200 : 500;
                context.Response.Close();
            }
        });
        // A unit reached over IPv6 answers the one request it gets with 200.
        var v6 = new TcpListener(IPAddress.IPv6Loopback, 0);
        v6.Start();
        _ = Task.Run(async () =>
        {
            using var client = await v6.AcceptTcpClientAsync();
            await client.GetStream().ReadAsync(new byte[4096]);
            await client.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            v6.Stop();
        });
        using var browser = new UnitBrowser();
        DiscoveredUnit Unit(int unitPort, string path) =>
            new("k", "Unit", "", "", "", "", "", IPAddress.Loopback, unitPort, path);

        // Null means the unit acknowledged; a string describes the failure.
        Assert.Null(await browser.IdentifyAsync(Unit(port, "/ok")));
        // The with-expression keeps the other fields and moves the unit to the IPv6 listener,
        // which answers once.
        Assert.Null(await browser.IdentifyAsync(Unit(((IPEndPoint)v6.LocalEndpoint).Port, "/ok") with { Address = IPAddress.IPv6Loopback }));
        // A non-success status comes back as its code and reason phrase.
        Assert.Equal("500 Internal Server Error", await browser.IdentifyAsync(Unit(port, "/fail")));
        // Nothing listens on a fresh free port, so the failure message must be non-null.
        Assert.NotNull(await browser.IdentifyAsync(Unit(TestNet.FreePort(), "/ok")));
    }

    [Fact]
    public void SummaryLeavesOutTheMissingParts()
    {
        var bare = new DiscoveredUnit("k", "Unit", "", "", "", "", "", IPAddress.Parse("10.0.0.5"), 80, "/");
        // Empty fields are skipped entirely, leaving only the name and endpoint joined by "  ·  ".
        Assert.Equal("Unit  ·  10.0.0.5:80", bare.Summary);

        var full = bare with { Serial = "S1", Version = "2.1", Model = "Core", HaRole = "primary", LinkedUnitRole = "SATELLITE" };
        // A role of "SATELLITE" in capitals still renders as "Satellite Unit".
        Assert.Equal("Unit  ·  serial S1  ·  10.0.0.5:80  ·  2.1  ·  Core  ·  HA primary  ·  Satellite Unit", full.Summary);
    }
}

public class UpdateServiceTests
{
    [Fact]
    public async Task ACopyNotInstalledFindsNoUpdateAndShowsTheAssemblyVersion()
    {
        var service = new UpdateService();
        Assert.Null(await service.CheckAndDownloadAsync());
        Assert.Equal(typeof(UpdateService).Assembly.GetName().Version!.ToString(3), service.CurrentVersion);
    }
}
