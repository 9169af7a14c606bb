/*
 * Defines a request for the data context of an element given by reference, and a response that
 * returns it as a document string along with the sequence id it was built with.
 */
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages
{
	internal sealed class RequestGetElementDataContext(string elementRef) : MCPRequestMessage, IMessage
	{
		#region Message's specific
		public const string Name = nameof(RequestGetElementDataContext);

		public string ElementRef { get; } = elementRef;
		string IMessage.Name => Name;
		#endregion
	}

	internal sealed class RequestGetElementDataContextResponse(int sequenceId, string document)
		: MCPResponseMessage(sequenceId), IMessage
	{
		#region Message's specific
		public const string Name = nameof(RequestGetElementDataContextResponse);

		public string Document { get; } = document;
		string IMessage.Name => Name;
		#endregion
	}
}
