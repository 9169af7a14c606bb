/*
 * Defines a screenshot request giving a file type and a quality value, each stored as passed
 * without checks.
 */
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestScreenShot(string fileType, int quality)
	: MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestScreenShot);

	public string FileType { get; } = fileType;
	public int Quality { get; } = quality;

	string IMessage.Name => Name;
	#endregion
}
