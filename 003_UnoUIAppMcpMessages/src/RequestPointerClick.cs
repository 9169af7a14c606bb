/*
 * Defines a pointer click request at X and Y with a button name, click count and press-to-release
 * delay, plus its success response.
 */
using System;
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestPointerClick : MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestPointerClick);

	public int X { get; set; }
	public int Y { get; set; }
	public string Button { get; set; } = "";
	/// <summary>
	/// Unless set, one click with no delay between press and release is requested; Button starts
	/// empty.
	/// </summary>
	public int ClickCount { get; set; } = 1;
	public TimeSpan DelayBetweenPressAndRelease { get; set; } = TimeSpan.Zero;

	string IMessage.Name => Name;

	#endregion
}

internal sealed class RequestPointerClickResponse(int sequenceId, bool success)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestPointerClickResponse);

	public bool Success { get; } = success;
	string IMessage.Name => Name;
	#endregion
}
