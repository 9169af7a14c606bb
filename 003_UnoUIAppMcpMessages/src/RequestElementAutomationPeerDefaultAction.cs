/*
 * Defines a request to invoke the default automation peer action on an element given by reference,
 * and a response reporting whether it succeeded.
 */
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages
{
	internal sealed class RequestElementAutomationPeerDefaultAction(string elementRef)
		: MCPRequestMessage, IMessage
	{
		#region Message's specific
		public const string Name = nameof(RequestElementAutomationPeerDefaultAction);

		public string ElementRef { get; } = elementRef;
		/// <summary>
		/// Re-implementing IMessage lets Name return this constant instead of the base class's
		/// throwing version.
		/// </summary>
		string IMessage.Name => Name;
		#endregion
	}

	internal sealed class RequestElementAutomationPeerDefaultActionResponse(int sequenceId, bool success)
		: MCPResponseMessage(sequenceId), IMessage
	{
		#region Message's specific
		public const string Name = nameof(RequestElementAutomationPeerDefaultActionResponse);

		public bool Success { get; } = success;
		string IMessage.Name => Name;
		#endregion
	}
}
