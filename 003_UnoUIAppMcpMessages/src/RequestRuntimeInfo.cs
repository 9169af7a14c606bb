/*
 * Defines a parameterless runtime info request and a response carrying process, platform, window
 * and timing details about the running app.
 */
using System;
using Uno.UI.RemoteControl;

namespace Uno.UI.App.Mcp.Messages;

/// <summary>
/// The request holds nothing beyond the inherited scope and sequence id.
/// </summary>
internal sealed class RequestRuntimeInfo()
	: MCPRequestMessage, IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestRuntimeInfo);

	string IMessage.Name => Name;
	#endregion
}

/// <summary>
/// All nine values are taken as given, so Uptime is not derived from StartTime here; the caller
/// supplies both.
/// </summary>
internal sealed class RequestRuntimeInfoResponse(int sequenceId, string windowTitle, int processId, string platform, string dotNetVersion, string deviceType, string processName, DateTime startTime, TimeSpan uptime, string operatingSystem)
	: MCPResponseMessage(sequenceId), IMessage
{
	#region Message's specific
	public const string Name = nameof(RequestRuntimeInfoResponse);

	public string WindowTitle { get; } = windowTitle;
	public int ProcessId { get; } = processId;
	public string Platform { get; } = platform;
	public string DotNetVersion { get; } = dotNetVersion;
	public string DeviceType { get; } = deviceType;
	public string ProcessName { get; } = processName;
	public DateTime StartTime { get; } = startTime;
	public TimeSpan Uptime { get; } = uptime;
	public string OperatingSystem { get; } = operatingSystem;
	string IMessage.Name => Name;
	#endregion
}
