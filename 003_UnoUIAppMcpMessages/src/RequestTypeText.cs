/*
 * Defines a request to type text, filled in through init properties, and a response reporting
 * success.
 */
using System;
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestTypeText : MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestTypeText);

	public string Text { get; init; } = string.Empty;
	/// <summary>
	/// Text defaults to empty and Interval to zero, so unset properties mean no text and no
	/// interval.
	/// </summary>
	public TimeSpan Interval { get; init; } = TimeSpan.Zero;

	string IMessage.Name => Name;

	#endregion
}

internal sealed class RequestTypeTextResponse(int sequenceId, bool success)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestTypeTextResponse);

	public bool Success { get; } = success;
	string IMessage.Name => Name;

	#endregion
}
