using Microsoft.UI.Xaml;

namespace Uno.UI.App.Mcp.Client.Helpers;

/// <summary>Holds the window that the app registered at start, for the handlers to work on.</summary>
internal static class ClientHotReloadProcessorHelper
{
	private static Window? _currentWindow;

	public static void SetCurrentWindow(Window window) => _currentWindow = window;

	public static Window? GetCurrentWindow() => _currentWindow;
}
