/*
 * Abstract base for MCP-scope response messages, holding the sequence id that each derived
 * response passes to its constructor.
 */
using System;
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages
{
	internal abstract class MCPResponseMessage : Uno.UI.RemoteControl.IMessage
	{
		protected MCPResponseMessage(int sequenceId)
		{
			SequenceId = sequenceId;
		}

		public int SequenceId { get; init; }
		public string Scope => MCPScope.Scope;
		string IMessage.Name => throw new InvalidOperationException();
	}
}
