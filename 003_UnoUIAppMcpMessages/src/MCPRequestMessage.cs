/*
 * Abstract base for MCP-scope request messages; its constructor stamps each instance with the next
 * value of a shared counter unless GenerateSequenceId is false.
 */
using System;
using System.Threading;

namespace Uno.UI.App.Mcp.Messages
{
	internal abstract class MCPRequestMessage : Uno.UI.RemoteControl.IMessage
	{
		private static int _sequenceCounter;

		public static bool GenerateSequenceId { get; set; } = true;

		public string Scope => MCPScope.Scope;
		public int SequenceId { get; init; }

		string Uno.UI.RemoteControl.IMessage.Name => throw new InvalidOperationException();

		protected MCPRequestMessage()
		{
			if (GenerateSequenceId)
			{
				SequenceId = Interlocked.Increment(ref _sequenceCounter);
			}
		}
	}
}
