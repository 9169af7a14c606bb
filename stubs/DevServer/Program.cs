// Stand-in for the dev server whose MCP tools drive the app, which isn't here: a console program that
// listens on 127.0.0.1 at the port given as its argument, takes the app's connection, prints every frame
// it receives and sends one request per typed command, built with the app-control message classes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Uno.UI.App.Mcp.Messages;
using Uno.UI.RemoteControl;
using Uno.UI.RemoteControl.HotReload.Messages;

const string Usage = "commands: screenshot <type> <quality> <file> | tree [bounds] [jmc] [hidden] | click <x> <y> [button] [count] | "
    + "key <key> [modifiers] | type <text> | invoke <ref> | action <ref> [action] | datacontext <ref> | memory | runtime | quit";

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Listening on {listener.LocalEndpoint}; start the app with DEVSERVER_PORT={args[0]}");
using var app = await listener.AcceptTcpClientAsync();
Console.WriteLine("App connected; " + Usage);
var writer = new StreamWriter(app.GetStream()) { AutoFlush = true };
var screenshotFiles = new ConcurrentDictionary<int, string>();

_ = Task.Run(async () =>
{
    using var reader = new StreamReader(app.GetStream());
    while (await reader.ReadLineAsync() is { } line)
    {
        var frame = JsonConvert.DeserializeObject<Frame>(line)!;
        if (frame.Name == RequestScreenshotResponse.Name && frame.TryGetContent(out RequestScreenshotResponse? shot))
        {
            screenshotFiles.TryRemove(shot.SequenceId, out var file);
            if (shot.ImageData.Length > 0 && file is not null)
            {
                await File.WriteAllBytesAsync(file, shot.ImageData.ToArray());
                Console.WriteLine($"{frame.Name}: {shot.ImageData.Length} bytes written to {file}");
            }
            else
            {
                Console.WriteLine($"{frame.Name}: {shot.ExceptionMessage}");
            }
        }
        else
        {
            Console.WriteLine($"{frame.Name}: {frame.Content}");
        }
    }
    Console.WriteLine("App disconnected");
});

while (Console.ReadLine() is { } command)
{
    var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string Word(int index, string fallback = "") => words.Length > index ? words[index] : fallback;
    IMessage? request = Word(0) switch
    {
        "screenshot" => new RequestScreenShot(Word(1, "png"), int.Parse(Word(2, "100"))),
        "tree" => new RequestGetVisualTree(words.Contains("bounds"), words.Contains("jmc"), words.Contains("hidden")),
        "click" => new RequestPointerClick { X = int.Parse(Word(1)), Y = int.Parse(Word(2)), Button = Word(3, "left"), ClickCount = int.Parse(Word(4, "1")) },
        "key" => new RequestKeyPress { Key = Word(1), KeyModifiers = words.Length > 2 ? string.Join(", ", words[2..]) : null },
        "type" => new RequestTypeText { Text = command.Trim()[4..].TrimStart() },
        "invoke" => new RequestElementAutomationPeerDefaultAction(Word(1)),
        "action" => new RequestElementAutomationPeerAction(Word(1), Word(2), null),
        "datacontext" => new RequestGetElementDataContext(Word(1)),
        "memory" => new RequestMemoryDiagnostics(),
        "runtime" => new RequestRuntimeInfo(),
        _ => null,
    };
    if (Word(0) == "quit")
    {
        break;
    }
    if (request is null)
    {
        Console.WriteLine(Usage);
        continue;
    }
    if (request is RequestScreenShot screenshot)
    {
        screenshotFiles[screenshot.SequenceId] = Word(3, "screenshot." + Word(1, "png"));
    }
    await writer.WriteLineAsync(JsonConvert.SerializeObject(Frame.Create(request)));
}
