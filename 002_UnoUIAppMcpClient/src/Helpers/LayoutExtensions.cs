using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Uno.UI.App.Mcp.Client.Helpers;

internal static class LayoutExtensions
{
	/// <summary>The root of the element's visual tree (the element itself when it has no parent).</summary>
	public static DependencyObject GetTopMostAncestor(this UIElement element)
	{
		DependencyObject current = element;
		while (VisualTreeHelper.GetParent(current) is { } parent)
		{
			current = parent;
		}
		return current;
	}

	/// <summary>The element's arranged rect within its parent.</summary>
	public static Rect GetLayoutSlotWithMarginsAndAlignments(this FrameworkElement element) =>
		new(element.ActualOffset.X, element.ActualOffset.Y, element.ActualSize.X, element.ActualSize.Y);

	public static Rect OffsetRect(this Rect rect, Point offset) =>
		new(rect.X + offset.X, rect.Y + offset.Y, rect.Width, rect.Height);
}
