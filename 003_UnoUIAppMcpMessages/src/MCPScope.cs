/*
 * Holds the scope string that every MCP request and response returns.
 */
namespace Uno.UI.App.Mcp.Messages;

internal static class MCPScope
{
	public const string Scope = "MCP";
}
