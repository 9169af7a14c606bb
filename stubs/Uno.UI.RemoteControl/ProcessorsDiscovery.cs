// Stand-in for the dev-server client Uno.UI.RemoteControl, which isn't served here (see RemoteControlClient.cs).
namespace Uno.UI.RemoteControl.Messages;

/// <summary>Tells the dev server which processor assembly answers this app's requests.</summary>
public sealed class ProcessorsDiscovery(string processorPath, string instanceId) : IMessage
{
    public string Scope => "RemoteControl";

    public string Name => nameof(ProcessorsDiscovery);

    public string ProcessorPath { get; } = processorPath;

    public string InstanceId { get; } = instanceId;
}
