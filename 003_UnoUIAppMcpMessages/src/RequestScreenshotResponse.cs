/*
 * Defines the screenshot response, carrying the image bytes and an exception message alongside the
 * sequence id it is built with.
 */
using System.Collections.Immutable;
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestScreenshotResponse(int sequenceId, byte[] imageData, string exceptionMessage)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestScreenshotResponse);

	public ImmutableArray<byte> ImageData { get; } = imageData.ToImmutableArray();
	public string? ExceptionMessage { get; init; } = exceptionMessage;

	string IMessage.Name => Name;
	#endregion
}
