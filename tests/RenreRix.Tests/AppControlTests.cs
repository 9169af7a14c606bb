/*
 * Drives the running app as its dev server would: DevServerSession starts a small HTTP endpoint,
 * advertises it over mDNS, launches the app with DEVSERVER_PORT set to a local listener and keeps
 * every frame the app sends. Tests write requests through RequestAsync, which picks the answer out
 * of the kept frames by response type name and SequenceId, so answers may come in any order. A
 * click that reaches the advertised unit shows up as a POST counted in IdentifyRequests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Haukcode.Mdns;
using Newtonsoft.Json;
using Uno.UI.App.Mcp.Messages;
using Uno.UI.RemoteControl;
using Uno.UI.RemoteControl.HotReload.Messages;
using Uno.UI.RemoteControl.Messages;
using Frame = Uno.UI.RemoteControl.HotReload.Messages.Frame;

namespace RenreRix.Tests;

/// <summary>
/// The built app started with DEVSERVER_PORT pointing at a listener of the test, which plays the dev
/// server; a JalneTec unit announced on the network gives the window an Identify button to work on.
/// The app runs under a culture whose decimal separator is a comma.
/// </summary>
public sealed class DevServerSession : IDisposable
{
    /// <summary>
    /// Plays the unit's HTTP side: the loop started in the constructor answers every request with
    /// an empty response and counts only POSTs.
    /// </summary>
    private readonly HttpListener unit = new();
    private readonly MdnsAdvertiser advertiser;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly TcpClient connection;
    private readonly StreamWriter writer;

    /// <summary>
    /// The tree test expects bounds such as 24.0,24.0 with dots, so under this comma-decimal
    /// culture it shows that the app does not format bounds by its own culture.
    /// </summary>
    public DevServerSession() : this(null, ("LC_ALL", "de_DE.UTF-8")) { }

    internal DevServerSession(string? executable, params (string Name, string Value)[] environment)
    {
        // The port is taken before anything starts so the same number goes into the listener
        // prefix and the advertised SRV record.
        var unitPort = TestNet.FreePort();
        unit.Prefixes.Add($"http://127.0.0.1:{unitPort}/");
        unit.Start();
        _ = Task.Run(async () =>
        {
            while (unit.IsListening)
            {
                var context = await unit.GetContextAsync();
                // Interlocked because tests read the counter from other threads while this loop
                // raises it.
                if (context.Request.HttpMethod == "POST") Interlocked.Increment(ref IdentifyRequests);
                context.Response.Close();
            }
        });
        advertiser = new MdnsAdvertiser(new ServiceProfile("app-control-unit", "_http._tcp", (ushort)unitPort,
            new Dictionary<string, string> { ["vendor"] = "jalnetec", ["name"] = "App control unit" }), IPAddress.Loopback);
        advertiser.Start();

        // The field was built with port 0, so the system picks a free port, which is read back
        // from LocalEndpoint and handed to the app.
        listener.Start();
        // DEVSERVER_PORT comes first, and AppProcess sets the entries in order, so a caller's
        // entry of the same name would replace it.
        App = new AppProcess(executable, [("DEVSERVER_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString()), .. environment]);
        var accept = listener.AcceptTcpClientAsync();
        // Waits up to two minutes for the app to start and connect; on timeout the app's captured
        // output becomes the failure message.
        Assert.True(accept.Wait(TimeSpan.FromSeconds(120)), App.Output);
        connection = accept.Result;
        writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
        // Frames are kept for the whole session and never removed, so a response must be found by
        // its SequenceId rather than by when it arrived.
        _ = Task.Run(async () =>
        {
            using var reader = new StreamReader(connection.GetStream());
            while (await reader.ReadLineAsync() is { } line) Frames.Add(JsonConvert.DeserializeObject<Frame>(line)!);
        });
    }

    /// <summary>
    /// Raised by the unit loop; tests compare it with a value taken before their action.
    /// </summary>
    public int IdentifyRequests;

    internal AppProcess App { get; }

    public ConcurrentBag<Frame> Frames { get; } = new();

    /// <summary>
    /// A response must match twice: the frame name equals the response class name, and its content
    /// carries the request's SequenceId. Frames of that name that don't deserialize give null and
    /// are passed over, so WaitFor sees null until the answer has been collected.
    /// </summary>
    internal async Task<T> RequestAsync<T>(MCPRequestMessage request) where T : MCPResponseMessage
    {
        await writer.WriteLineAsync(JsonConvert.SerializeObject(Frame.Create((IMessage)request)));
        return await TestNet.WaitFor(() => Frames
            .Where(frame => frame.Name == typeof(T).Name)
            .Select(frame => frame.TryGetContent(out T? response) ? response : null)
            .FirstOrDefault(response => response?.SequenceId == request.SequenceId));
    }

    /// <summary>
    /// The jmc flag is always false here; bounds and hidden elements only come when asked.
    /// </summary>
    public async Task<XElement> TreeAsync(bool bounds = false, bool hidden = false) =>
        XElement.Parse((await RequestAsync<RequestGetVisualTreeResponse>(new RequestGetVisualTree(bounds, false, hidden))).VisualTreeXml);

    /// <summary>The Identify button of the announced unit, once the window lists it.</summary>
    public async Task<XElement> IdentifyButtonAsync()
    {
        // Sixty tries half a second apart give the app about thirty seconds of delays to find the
        // advertised unit and list it; bounds are requested so callers can click its centre.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var button = (await TreeAsync(bounds: true)).Descendants("Button").FirstOrDefault(b => (string?)b.Attribute("text") == "Identify");
            if (button is not null) return button;
            await Task.Delay(500);
        }
        throw new TimeoutException("The unit's Identify button did not appear");
    }

    public void Dispose()
    {
        // The app is stopped first, before its connection and the services it talks to go away.
        App.Dispose();
        connection.Dispose();
        listener.Stop();
        advertiser.Dispose();
        unit.Stop();
    }
}

/// <summary>
/// xUnit runs test classes of one collection one after another, so this class's app and the one
/// started in AppStartTests are never up at once.
/// </summary>
[Collection(Port1080.Name)]
public class AppControlTests(DevServerSession session) : IClassFixture<DevServerSession>
{
    [Fact]
    public async Task ConnectingAnnouncesTheProcessorFromTheAppMetadata()
    {
        // The discovery frame is looked up among the kept frames rather than requested, since the
        // test never asks for it.
        var frame = await TestNet.WaitFor(() => session.Frames.FirstOrDefault(f => f.Name == nameof(ProcessorsDiscovery)));
        Assert.True(frame.TryGetContent(out ProcessorsDiscovery? discovery));
        Assert.Equal("DevServer.dll", discovery.ProcessorPath);
    }

    [Fact]
    public async Task ScreenshotEncodesTheWindowOrNamesAnUnknownFormat()
    {
        var png = await session.RequestAsync<RequestScreenshotResponse>(new RequestScreenShot("png", 100));
        Assert.Null(png.ExceptionMessage);
        // A PNG file begins with 0x89 and the letters PNG, a JPEG with 0xFF 0xD8; the upper-case
        // JPEG name is accepted too.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.ImageData.Take(4));
        var jpeg = await session.RequestAsync<RequestScreenshotResponse>(new RequestScreenShot("JPEG", 80));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.ImageData.Take(2));

        // An unsupported format still gets a response, with the format named in the message and no
        // image bytes.
        var unknown = await session.RequestAsync<RequestScreenshotResponse>(new RequestScreenShot("bmpx", 100));
        Assert.Equal("The format bmpx is not supported", unknown.ExceptionMessage);
        Assert.Empty(unknown.ImageData);
    }

    [Fact]
    public async Task VisualTreeGivesRefsNamesAndTextsAndBoundsAndHiddenOnlyWhenAsked()
    {
        var tree = await session.TreeAsync();
        Assert.Contains(tree.Descendants("TextBlock"), t => (string?)t.Attribute("text") == "DMX Core Connect");
        Assert.Contains(tree.Descendants(), e => (string?)e.Attribute("n") == "SubtitleText");
        // Each element, the root included, carries a ref of the form e followed by digits.
        Assert.All(tree.DescendantsAndSelf(), e => Assert.Matches("^e[0-9]+$", (string?)e.Attribute("ref")));
        // Without flags the tree has no bounds attributes and leaves out UpdateButton, which only
        // appears once hidden elements are asked for.
        Assert.DoesNotContain(tree.Descendants(), e => e.Attribute("bounds") is not null);
        Assert.DoesNotContain(tree.Descendants(), e => (string?)e.Attribute("n") == "UpdateButton");

        var full = await session.TreeAsync(bounds: true, hidden: true);
        Assert.Contains(full.Descendants(), e => (string?)e.Attribute("n") == "UpdateButton");
        var title = full.Descendants("TextBlock").First(t => (string?)t.Attribute("text") == "DMX Core Connect");
        // Bounds are x,y,width,height with a dot and one decimal even under the comma culture, for
        // example 24.0,24.0,312.0,40.0.
        Assert.Matches(new Regex(@"^24\.0,24\.0,\d+\.0,\d+\.0$"), (string?)title.Attribute("bounds"));
    }

    [Fact]
    public async Task PointerClickTakesKnownButtonsOnly()
    {
        // Left here and left in other tests both succeed; an unknown button name such as thumb
        // gives Success false.
        Assert.True((await session.RequestAsync<RequestPointerClickResponse>(new RequestPointerClick { X = 100, Y = 40, Button = "Left" })).Success);
        Assert.False((await session.RequestAsync<RequestPointerClickResponse>(new RequestPointerClick { X = 100, Y = 40, Button = "thumb" })).Success);
    }

    [Fact]
    public async Task KeysAndTextGoToTheFocusedElementOnly()
    {
        Assert.False((await session.RequestAsync<RequestKeyPressResponse>(new RequestKeyPress { Key = "A" })).Success);
        Assert.False((await session.RequestAsync<RequestTypeTextResponse>(new RequestTypeText { Text = "ab" })).Success);

        // The click goes to the centre of the button's bounds: for 24.0,100.0,80.0,32.0 that is X
        // = 24 + 40 = 64 and Y = 100 + 16 = 116.
        var bounds = ((string)(await session.IdentifyButtonAsync()).Attribute("bounds")!).Split(',').Select(double.Parse).ToArray();
        await session.RequestAsync<RequestPointerClickResponse>(new RequestPointerClick
        {
            X = (int)(bounds[0] + bounds[2] / 2), Y = (int)(bounds[1] + bounds[3] / 2), Button = "left",
        });
        Assert.True((await session.RequestAsync<RequestKeyPressResponse>(new RequestKeyPress { Key = "A", KeyModifiers = "Shift" })).Success);
        Assert.True((await session.RequestAsync<RequestTypeTextResponse>(new RequestTypeText { Text = "ab" })).Success);
    }

    [Fact]
    public async Task InvokeAndActionRunAButtonsClickAndRefuseOtherRefs()
    {
        var button = (string)(await session.IdentifyButtonAsync()).Attribute("ref")!;
        // Each successful invocation must cause exactly one POST to the unit, so the count is
        // checked against the value taken before.
        var before = session.IdentifyRequests;
        Assert.True((await session.RequestAsync<RequestElementAutomationPeerDefaultActionResponse>(new RequestElementAutomationPeerDefaultAction(button))).Success);
        await TestNet.WaitUntil(() => session.IdentifyRequests == before + 1);
        // An empty action name with no arguments runs the same click as the default action.
        Assert.True((await session.RequestAsync<RequestElementAutomationPeerActionResponse>(new RequestElementAutomationPeerAction(button, "", null))).Success);
        await TestNet.WaitUntil(() => session.IdentifyRequests == before + 2);

        // Refused in turn: the first TextBlock, which has no default action, a Toggle with
        // arguments on the button, and a ref that was never handed out, in both request types.
        var text = (string)(await session.TreeAsync()).Descendants("TextBlock").First().Attribute("ref")!;
        Assert.False((await session.RequestAsync<RequestElementAutomationPeerDefaultActionResponse>(new RequestElementAutomationPeerDefaultAction(text))).Success);
        Assert.False((await session.RequestAsync<RequestElementAutomationPeerActionResponse>(new RequestElementAutomationPeerAction(button, "Toggle", new[] { "on" }))).Success);
        Assert.False((await session.RequestAsync<RequestElementAutomationPeerDefaultActionResponse>(new RequestElementAutomationPeerDefaultAction("e999999"))).Success);
        Assert.False((await session.RequestAsync<RequestElementAutomationPeerActionResponse>(new RequestElementAutomationPeerAction("e999999", "", null))).Success);
    }

    [Fact]
    public async Task DataContextOfARefWithoutOneIsNull()
    {
        var page = (string)(await session.TreeAsync()).Descendants("MainPage").Single().Attribute("ref")!;
        // An element with no data context is reported as the text !null! rather than an empty
        // document.
        Assert.Equal("!null!", (await session.RequestAsync<RequestGetElementDataContextResponse>(new RequestGetElementDataContext(page))).Document);
    }

    [Fact]
    public async Task MemoryAndRuntimeInfoDescribeTheAppProcess()
    {
        var memory = await session.RequestAsync<RequestMemoryDiagnosticsResponse>(new RequestMemoryDiagnostics());
        Assert.True(memory.WorkingSet64 > 0);

        var runtime = await session.RequestAsync<RequestRuntimeInfoResponse>(new RequestRuntimeInfo());
        Assert.Equal("DMX Core Connect", runtime.WindowTitle);
        Assert.Equal("RenreRix", runtime.ProcessName);
        // The reported id is checked against the live process, which must bear the same name.
        Assert.Equal("RenreRix", System.Diagnostics.Process.GetProcessById(runtime.ProcessId).ProcessName);
        Assert.Equal("LINUX", runtime.OperatingSystem);
    }

    [Fact]
    public void SequenceIdsRiseAcrossMessageTypesAndAreZeroWhenTurnedOff()
    {
        // The counter is shared by all request types, so ids rise whichever class is built.
        var first = new RequestMemoryDiagnostics().SequenceId;
        var second = new RequestScreenShot("png", 100).SequenceId;
        var third = new RequestRuntimeInfo().SequenceId;
        Assert.True(first > 0 && second > first && third > second);

        // GenerateSequenceId is static, so the finally block turns it back on; otherwise later
        // requests would carry 0 and RequestAsync could not tell their answers apart.
        MCPRequestMessage.GenerateSequenceId = false;
        try
        {
            Assert.Equal(0, new RequestKeyPress().SequenceId);
        }
        finally
        {
            MCPRequestMessage.GenerateSequenceId = true;
        }
    }
}
