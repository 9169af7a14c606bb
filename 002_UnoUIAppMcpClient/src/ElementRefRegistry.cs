using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;

namespace Uno.UI.App.Mcp.Client;

/// <summary>
/// Gives each element one unique id, so a visual tree's refs can name elements in later requests.
/// Elements are held weakly.
/// </summary>
internal static class ElementRefRegistry
{
	private static readonly object _gate = new();
	private static readonly ConditionalWeakTable<UIElement, string> _ids = new();
	private static readonly Dictionary<string, WeakReference<UIElement>> _elements = new();
	private static int _lastId;

	public static string GetOrCreateId(UIElement element)
	{
		lock (_gate)
		{
			if (!_ids.TryGetValue(element, out var id))
			{
				id = "e" + ++_lastId;
				_ids.Add(element, id);
				_elements[id] = new WeakReference<UIElement>(element);
			}
			return id;
		}
	}

	public static bool TryGetElement(string id, [NotNullWhen(true)] out UIElement? element)
	{
		lock (_gate)
		{
			element = null;
			return _elements.TryGetValue(id, out var reference) && reference.TryGetTarget(out element);
		}
	}
}
