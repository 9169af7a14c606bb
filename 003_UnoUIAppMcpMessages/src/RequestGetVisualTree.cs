/*
 * Defines a request for the app's visual tree, with flags for bounds, hidden elements and
 * just-my-code filtering, and a response carrying the tree as an XML string.
 */
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestGetVisualTree(bool includeBounds, bool justMyCode, bool includeHidden)
	: MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestGetVisualTree);

	public bool IncludeBounds { get; } = includeBounds;
	public bool JustMyCode { get; } = justMyCode;
	public bool IncludeHidden { get; } = includeHidden;
	string IMessage.Name => Name;
	#endregion
}

internal sealed class RequestGetVisualTreeResponse(int sequenceId, string visualTreeXml)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestGetVisualTreeResponse);

	public string VisualTreeXml { get; } = visualTreeXml;
	string IMessage.Name => Name;
	#endregion
}
