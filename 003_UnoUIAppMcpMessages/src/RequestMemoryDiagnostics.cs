/*
 * Defines a parameterless memory diagnostics request and a response that carries four memory
 * figures as longs.
 */
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

internal sealed class RequestMemoryDiagnostics()
	: MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestMemoryDiagnostics);

	string IMessage.Name => Name;
	#endregion
}

/// <summary>
/// The four figures are stored exactly as passed in; nothing here measures memory or checks the
/// values.
/// </summary>
internal sealed class RequestMemoryDiagnosticsResponse(int sequenceId, long workingSet64, long totalAvailableMemoryBytes, long heapSizeBytes, long fragmentedBytes)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestMemoryDiagnosticsResponse);

	public long WorkingSet64 { get; } = workingSet64;
	public long TotalAvailableMemoryBytes { get; } = totalAvailableMemoryBytes;
	public long HeapSizeBytes { get; } = heapSizeBytes;
	public long FragmentedBytes { get; } = fragmentedBytes;
	string IMessage.Name => Name;
	#endregion
}
