// Stand-in for the dev-server client Uno.UI.RemoteControl, which isn't served here (see RemoteControlClient.cs).
namespace Uno.UI.RemoteControl;

/// <summary>A message exchanged with the dev server, routed by its scope and name.</summary>
public interface IMessage
{
    string Scope { get; }

    string Name { get; }
}
