/*
 * Defines a request to run a named automation peer action, with optional string parameters, on an
 * element given by reference, and its response reporting success.
 */
using System.Collections.Immutable;
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestElementAutomationPeerAction(string elementRef, string action, string[]? actionParameters)
	: MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestElementAutomationPeerAction);

	public string ElementRef { get; } = elementRef;
	public string Action { get; } = action;
	/// <summary>
	/// A null array stays null rather than becoming empty; otherwise its items are copied into an
	/// immutable array.
	/// </summary>
	public ImmutableArray<string>? ActionParameters { get; } = actionParameters?.ToImmutableArray();

	string IMessage.Name => Name;
	#endregion
}

internal sealed class RequestElementAutomationPeerActionResponse(int sequenceId, bool success)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestElementAutomationPeerActionResponse);

	public bool Success { get; } = success;
	string IMessage.Name => Name;
	#endregion
}
