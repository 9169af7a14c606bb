using System.Net;
using Haukcode.Mdns;
using JalneTec.RenreRix.Services;

namespace RenreRix.Tests;

public class UnitBrowserTests
{
    private static MdnsAdvertiser Announce(string instance, Dictionary<string, string> txt)
    {
        var advertiser = new MdnsAdvertiser(new ServiceProfile(instance, "_http._tcp", 8080, txt), IPAddress.Loopback);
        advertiser.Start();
        return advertiser;
    }

    [Fact]
    public async Task ListsJalneTecUnitsSortedWithTheirSatelliteResolved()
    {
        var run = Guid.NewGuid().ToString("N")[..8];
        using var main = Announce("zeta-" + run, new() { ["vendor"] = "jalnetec", ["name"] = "Zeta " + run, ["uuid"] = "main-" + run, ["role"] = "main" });
        using var satellite = Announce("alpha-" + run, new()
        {
            ["vendor"] = "JalneTec", ["name"] = "Alpha " + run, ["uuid"] = "sat-" + run, ["role"] = "satellite",
            ["main"] = "MAIN-" + run, ["mainname"] = "announced name", ["host"] = "alpha",
        });
        using var other = Announce("other-" + run, new() { ["vendor"] = "acme", ["name"] = "Other " + run });
        using var browser = new UnitBrowser();
        browser.Start();
        Assert.True(browser.BrowsingOk);

        var units = await TestNet.WaitFor(() =>
        {
            var mine = browser.Current().Where(u => u.Name.EndsWith(run)).ToList();
            return mine.Count == 2 ? mine : null;
        });
        Assert.Equal(new[] { "Alpha " + run, "Zeta " + run }, units.Select(u => u.Name));
        Assert.Equal("Satellite of Zeta " + run, units[0].LinkedUnitText);
        Assert.Equal("Main Unit", units[1].LinkedUnitText);
        Assert.Equal("alpha", units[0].Host);
        Assert.Equal("http://127.0.0.1:8080/", units[0].WebUrl);
        Assert.Equal("http://127.0.0.1:8080/api/discovery/identify", units[0].IdentifyUrl);
    }

    [Fact]
    public async Task IdentifyReportsSuccessAnHttpErrorAndNoAnswer()
    {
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
        using var browser = new UnitBrowser();
        DiscoveredUnit Unit(int unitPort, string path) =>
            new("k", "Unit", "", "", "", "", "", IPAddress.Loopback, unitPort, path);

        Assert.Null(await browser.IdentifyAsync(Unit(port, "/ok")));
        Assert.Equal("500 Internal Server Error", await browser.IdentifyAsync(Unit(port, "/fail")));
        Assert.NotNull(await browser.IdentifyAsync(Unit(TestNet.FreePort(), "/ok")));
    }

    [Fact]
    public void SummaryLeavesOutTheMissingParts()
    {
        var bare = new DiscoveredUnit("k", "Unit", "", "", "", "", "", IPAddress.Parse("10.0.0.5"), 80, "/");
        Assert.Equal("Unit  ·  10.0.0.5:80", bare.Summary);

        var full = bare with { Serial = "S1", Version = "2.1", Model = "Core", HaRole = "primary", LinkedUnitRole = "SATELLITE" };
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
