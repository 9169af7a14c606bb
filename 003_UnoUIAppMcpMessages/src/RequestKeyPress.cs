/*
 * Defines a key press request, filled in through init properties rather than a constructor, and
 * its success response.
 */
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestKeyPress : MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestKeyPress);

	/// <summary>
	/// Key falls back to an empty string, while KeyModifiers and UnicodeKey stay null when left
	/// unset.
	/// </summary>
	public string Key { get; init; } = string.Empty;
	public string? KeyModifiers { get; init; }
	public char? UnicodeKey { get; init; }

	string IMessage.Name => Name;

	#endregion
}

internal sealed class RequestKeyPressResponse(int sequenceId, bool success)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestKeyPressResponse);

	public bool Success { get; } = success;
	string IMessage.Name => Name;

	#endregion
}
