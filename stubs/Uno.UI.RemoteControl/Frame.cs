// Stand-in for the dev-server client Uno.UI.RemoteControl, which isn't served here (see RemoteControlClient.cs).
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Uno.UI.RemoteControl.HotReload.Messages;

/// <summary>One message on the wire: its scope, its name and the message serialized as JSON.</summary>
public sealed class Frame(string scope, string name, string content)
{
    public string Scope { get; } = scope;

    public string Name { get; } = name;

    public string Content { get; } = content;

    public static Frame Create(IMessage message) =>
        new(message.Scope, message.Name, JsonConvert.SerializeObject(message));

    /// <summary>Deserializes Content into T; false when it can't.</summary>
    public bool TryGetContent<T>([NotNullWhen(true)] out T? content) where T : class
    {
        try
        {
            content = JsonConvert.DeserializeObject<T>(Content);
        }
        catch (JsonException)
        {
            content = null;
        }
        return content is not null;
    }
}
