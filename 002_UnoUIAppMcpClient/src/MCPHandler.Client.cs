/*
 * Serves MCP requests from the dev server inside the running app: screenshots, memory and runtime
 * info, simulated clicks, key presses and typed text, automation-peer invocations, visual-tree
 * snapshots and data-context dumps. The constructor subscribes to frames from the remote control
 * client and maps each request type name to a handler. When the connection reports Connected, the
 * app announces its processor path once. Frames in the MCP scope are queued onto the current
 * window's dispatcher, where each handler decodes its message, works on the UI and replies with a
 * response carrying the request's SequenceId. Visual-tree snapshots register elements in
 * ElementRefRegistry, and the ref ids they emit are how later automation-peer and data-context
 * requests find their element again.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Uno.Extensions;
using Uno.UI.App.Mcp.Client.Helpers;
using Uno.UI.App.Mcp.Messages;
using Uno.UI.RemoteControl;
using Uno.UI.RemoteControl.Messages;
using Uno.UI.RemoteControl.HotReload.Messages;
using SkiaSharp;
using Uno.UI.DevTools.Input;
using Uno.UI.DevTools.Xaml;
using Windows.Storage.Streams;
using Windows.System;
using Windows.System.Profile;
using Windows.UI.Input.Preview.Injection;
using Frame = Uno.UI.RemoteControl.HotReload.Messages.Frame;
using Point = Windows.Foundation.Point;

namespace Uno.UI.App.Mcp.Client;

internal sealed class MCPHandler
{
	/// <summary>
	/// Created on the first pointer click and reused for every later click; stays null until then.
	/// </summary>
	private InputInjector? _injector;
	private readonly RemoteControlClient _remoteControlClient;
	/// <summary>
	/// Keyed by frame name. ProcessFrame looks up the handler by the incoming frame's Name, so each
	/// key here must equal the name the server puts on the frame, which is the request type name.
	/// </summary>
	private readonly Dictionary<string, Func<Frame, Task>> _frameHandlers = new();
	/// <summary>
	/// Guards Initialize so the discovery message goes out at most once per handler instance, even
	/// if the connection reaches Connected several times.
	/// </summary>
	private bool _initialized;

	public MCPHandler(RemoteControlClient remoteControlClient)
	{
		_remoteControlClient = remoteControlClient;

		// Handle incoming messages from the devserver
		remoteControlClient.FrameReceived += ProcessFrame;

		// Dictionary.Add throws on a duplicate key, so each request type can be registered only
		// once.
		_frameHandlers.Add(nameof(RequestScreenShot), ProcessRequestScreenshot);
		_frameHandlers.Add(nameof(RequestMemoryDiagnostics), ProcessRequestMemoryDiagnostics);
		_frameHandlers.Add(nameof(RequestKeyPress), ProcessRequestKeyPress);
		_frameHandlers.Add(nameof(RequestPointerClick), ProcessRequestPointerClick);
		_frameHandlers.Add(nameof(RequestTypeText), ProcessRequestTypeText);
		_frameHandlers.Add(nameof(RequestGetVisualTree), ProcessRequestVisualTree);
		_frameHandlers.Add(nameof(RequestElementAutomationPeerAction), ProcessRequestElementAutomationPeerAction);
		_frameHandlers.Add(nameof(RequestElementAutomationPeerDefaultAction), ProcessRequestElementAutomationPeerDefaultAction);
		_frameHandlers.Add(nameof(RequestRuntimeInfo), ProcessRequestRuntimeInfo);
		_frameHandlers.Add(nameof(RequestGetElementDataContext), ProcessGetElementDataContext);

		// As soon as we are connected to the devserver, the TCP connection is established and we can exchange messages.
		// So we dispatch a message to get the list of the supported methods.
		remoteControlClient.StatusChanged += (_, e) =>
		{
			// Other states are ignored. A later reconnect calls Initialize again, but the flag
			// turns that call into a no-op.
			if (e.State == RemoteControlStatus.ConnectionState.Connected)
			{
				// The connection to the server is ready.
				// Let's initialize the current app!
				Initialize();
			}
		};
	}

	/// <summary>
	/// Reads a processor path from an AssemblyMetadata attribute on the application's assembly and
	/// asks the dev server to discover processors there. The flag is set before the await, so a
	/// second Connected event arriving during the send does not send again.
	/// </summary>
	private async Task Initialize()
	{
		if (!_initialized)
		{
			_initialized = true;
			// Set process-wide before any request is handled; responses below take their
			// SequenceId from the incoming request.
			MCPRequestMessage.GenerateSequenceId = false;

			// Only the first attribute with this key is used; with none the path is null and only
			// a warning is logged.
			var processorPath = Application.Current.GetType().Assembly
				.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
				.OfType<AssemblyMetadataAttribute>()
				.FirstOrDefault(a => a.Key == "UnoMCPProcessorPath")?.Value;

			if (!string.IsNullOrEmpty(processorPath))
			{
				await _remoteControlClient.SendMessage(new ProcessorsDiscovery(processorPath, ""));
			}
			else if (this.Log().IsEnabled(LogLevel.Warning))
			{
				this.Log().LogWarning("Unable to initialize the devserver processor");
			}
		}
	}

	/// <summary>
	/// Runs on whatever thread raises FrameReceived. Frames of other scopes are ignored without
	/// logging, leaving them to other consumers of the same connection.
	/// </summary>
	private void ProcessFrame(object? sender, ReceivedFrameEventArgs args)
	{
		var frame = args.Frame;
		if (frame.Scope == MCPScope.Scope)
		{
			if (this.Log().IsEnabled(LogLevel.Trace))
			{
				this.Log().LogTrace("Received frame of type {Name}", frame.Name);
			}

			// Both a registered handler and a current window are required. If either is missing
			// the frame falls through to the warning, so a known request arriving with no window
			// is also logged as having no handler.
			if (_frameHandlers.TryGetValue(frame.Name, out var handler)
				&& ClientHotReloadProcessorHelper.GetCurrentWindow() is { } window)
			{
				// Handlers touch UI objects, so they run on the window's dispatcher queue. This
				// method returns right after queuing. Exceptions from the handler are caught and
				// logged on the UI thread, and a handler that throws before its reply sends no
				// response.
				window.DispatcherQueue.TryEnqueue(async () =>
				{
					try
					{
						await handler(frame);

						if (this.Log().IsEnabled(LogLevel.Trace))
						{
							this.Log().LogTrace("Processed {Name} request", frame.Name);
						}
					}
					catch (Exception ex)
					{
						if (this.Log().IsEnabled(LogLevel.Error))
						{
							this.Log().LogError(ex, "Failed to process MCP frame '{Name}'", frame.Name);
						}
					}
				});
				return;
			}

			if (this.Log().IsEnabled(LogLevel.Warning))
			{
				this.Log().LogWarning("No handler for MCP frame '{Name}'", frame.Name);
			}
		}
	}

	private async Task SendScreenshotResponse(RequestScreenShot request, byte[] imageData, string? exceptionMessage)
	{
		var response = new RequestScreenshotResponse(request.SequenceId, imageData, exceptionMessage);
		await _remoteControlClient.SendMessage(response);
	}

	/// <summary>
	/// Renders the window content at window size, copies the raw pixels into a BGRA premultiplied
	/// Skia image and encodes it in the requested format. Each branch below sends one response,
	/// carrying either the encoded bytes or an empty array with an error message. With no current
	/// window nothing is sent.
	/// </summary>
	private async Task ProcessRequestScreenshotPartial(RequestScreenShot request)
	{
		if (ClientHotReloadProcessorHelper.GetCurrentWindow() is { } window)
		{
#pragma warning disable CA1416 // The API isn't compatible to all targeted platforms (_ios, _maccatalyst, _android, ...) but we are in a platform specific scope

			using var renderTargetBitmap = new RenderTargetBitmap();
			// Falls back to the content itself when the top-most ancestor is not a UIElement.
			var topMostAncestor = window.Content.GetTopMostAncestor() as UIElement ?? window.Content;
			await renderTargetBitmap.RenderAsync(topMostAncestor, (int)window.Bounds.Width, (int)window.Bounds.Height);
			// Four bytes per BGRA pixel; for example, 800x600 needs 1,920,000 bytes. ReadExactly
			// throws if the pixel stream holds fewer bytes than the buffer.
			var buffer = new byte[renderTargetBitmap.PixelWidth * renderTargetBitmap.PixelHeight * 4];
			var pixels = await renderTargetBitmap.GetPixelsAsync();
			pixels.AsStream().ReadExactly(buffer);

			// Skia gets its own copy of the pixels, so the image does not depend on the managed
			// buffer.
			using var skData = SKData.CreateCopy(buffer);
			using var skImage = SKImage.FromPixels(
				new SKImageInfo(renderTargetBitmap.PixelWidth, renderTargetBitmap.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul),
				skData
			);

			if (skImage is null)
			{
				await SendScreenshotResponse(request, [], $"Failed to capture screenshot ({renderTargetBitmap.PixelWidth}x{renderTargetBitmap.PixelHeight})");
				return;
			}

			// Case-insensitive parse against SKEncodedImageFormat names, so "png" or "Jpeg" both
			// match. A name that parses to no format gets the unsupported-format reply.
			if (Enum.TryParse(request.FileType, true, out SKEncodedImageFormat format))
			{
				// Quality is passed to Skia unchanged; formats that ignore quality simply
				// disregard it.
				using var encoded = skImage.Encode(format, request.Quality);
				if (encoded is null)
				{
					await SendScreenshotResponse(request, [], $"Failed to encode screenshot to format {request.FileType}");
					return;
				}

				await SendScreenshotResponse(request, encoded.ToArray(), null);
			}
			else
			{
				await SendScreenshotResponse(request, [], $"The format {request.FileType} is not supported");
			}

			// Wait for next iteration to be able to process items
			await Task.Yield();
#pragma warning restore CA1416
		}
	}

	private async Task ProcessRequestScreenshot(Frame frame)
	{
		// A frame whose content does not decode as this request type is dropped without any reply;
		// the other handlers behave the same way.
		if (frame.TryGetContent(out RequestScreenShot? request))
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request screenshot");
			}

			await ProcessRequestScreenshotPartial(request);
		}
	}

	private async Task ProcessRequestMemoryDiagnostics(Frame frame)
	{
		if (frame.TryGetContent(out RequestMemoryDiagnostics? request))
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request memory diagnostics");
			}

			// WorkingSet64 is the process's physical memory, while the GC figures describe the
			// most recent garbage collection.
			var process = Process.GetCurrentProcess();
			var gcMemInfo = GC.GetGCMemoryInfo();

			var response = new RequestMemoryDiagnosticsResponse(request.SequenceId, process.WorkingSet64, gcMemInfo.TotalAvailableMemoryBytes, gcMemInfo.HeapSizeBytes, gcMemInfo.FragmentedBytes);
			await _remoteControlClient.SendMessage(response);
		}
	}

	/// <summary>
	/// Moves the injected mouse to X,Y, then performs ClickCount press/release pairs of the named
	/// button, matched case-insensitively. An unknown button name returns false during the first
	/// iteration, after the move, so the pointer has moved but nothing is clicked. If no
	/// InputInjector can be created, the throw escapes to ProcessFrame's catch and no reply is
	/// sent.
	/// </summary>
	private async Task<bool> ProcessRequestPointerClickPartial(RequestPointerClick request)
	{
		_injector ??= InputInjector.TryCreate() ?? throw new InvalidOperationException("Failed to init the InputInjector");

		var mouse = _injector.GetMouse();
		mouse.MoveTo(request.X, request.Y);

		// Zero or negative counts become a single click; a count of 2 yields two press/release
		// pairs in a row.
		var clickCount = request.ClickCount > 0 ? request.ClickCount : 1;
		var button = request.Button.ToUpperInvariant();

		for (var i = 0; i < clickCount; i++)
		{
			if (button == "LEFT")
			{
				mouse.Press();
				// The hold between press and release only happens for positive delays; otherwise
				// press and release are back to back.
				if (request.DelayBetweenPressAndRelease > TimeSpan.Zero)
				{
					await Task.Delay(request.DelayBetweenPressAndRelease);
				}
				mouse.Release();
			}
			else if (button == "RIGHT")
			{
				mouse.PressRight();
				if (request.DelayBetweenPressAndRelease > TimeSpan.Zero)
				{
					await Task.Delay(request.DelayBetweenPressAndRelease);
				}
				mouse.ReleaseRight();
			}
			else if (button == "MIDDLE")
			{
				mouse.PressMiddle();
				if (request.DelayBetweenPressAndRelease > TimeSpan.Zero)
				{
					await Task.Delay(request.DelayBetweenPressAndRelease);
				}
				mouse.ReleaseMiddle();
			}
			else
			{
				return false;
			}
		}

		return true;
	}

	private async Task ProcessRequestPointerClick(Frame frame)
	{
		if (frame.TryGetContent(out RequestPointerClick? request))
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request pointer click (x:{X};y:{Y};b:{Button};c:{ClickCount};d:{DelayBetweenPressAndRelease})", request.X, request.Y, request.Button, request.ClickCount, request.DelayBetweenPressAndRelease);
			}

			var result = await ProcessRequestPointerClickPartial(request);

			// Send a reply
			await _remoteControlClient.SendMessage(new RequestPointerClickResponse(request.SequenceId, result));
		}
	}

	/// <summary>
	/// Raises a synthetic KeyDown and then a KeyUp on the focused element, 50 ms apart. The reply
	/// is true only when a UIElement has focus. A key name that does not parse falls back to
	/// VirtualKey.None instead of failing, so the UnicodeKey can still carry the input.
	/// </summary>
	private async Task ProcessRequestKeyPress(Frame frame)
	{
		if (frame.TryGetContent(out RequestKeyPress? request)
			&& ClientHotReloadProcessorHelper.GetCurrentWindow()?.Content?.XamlRoot is { } xamlRoot)
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request key press (k:{Key};km:{KeyModifiers};uk:{UnicodeKey})", request.Key, request.KeyModifiers, request.UnicodeKey);
			}

			var result = false;

			if (!Enum.TryParse(request.Key, true, out VirtualKey key))
			{
				key = VirtualKey.None;
			}

			// The parse also accepts comma-separated flag names such as "Control,Shift", which are
			// combined.
			if (!Enum.TryParse(request.KeyModifiers, true, out VirtualKeyModifiers keyModifiers))
			{
				keyModifiers = VirtualKeyModifiers.None;
			}

			if (FocusManager.GetFocusedElement(xamlRoot) is UIElement focusedElement)
			{
				focusedElement.RaiseKeyDownEvent(key, keyModifiers, request.UnicodeKey);
				await Task.Delay(50);

				focusedElement.RaiseKeyUpEvent(key, keyModifiers, request.UnicodeKey);

				result = true;
			}

			// Send a reply
			await _remoteControlClient.SendMessage(new RequestKeyPressResponse(request.SequenceId, result));
		}
	}

	/// <summary>
	/// Types each character as a key-down/key-up pair with VirtualKey.None, so only the Unicode
	/// character carries the input. There are 10 ms between down and up, plus Interval after each
	/// character when it is positive. For example, "abc" with a 100 ms Interval takes about 330 ms.
	/// Empty text still replies true when something has focus.
	/// </summary>
	private async Task ProcessRequestTypeText(Frame frame)
	{
		if (frame.TryGetContent(out RequestTypeText? request)
			 && ClientHotReloadProcessorHelper.GetCurrentWindow()?.Content?.XamlRoot is { } xamlRoot)
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request type text (t:{Text};i:{Interval})", request.Text, request.Interval);
			}

			var result = false;

			if (FocusManager.GetFocusedElement(xamlRoot) is UIElement focusedElement)
			{
				// A string is enumerated as UTF-16 code units, so a character outside the Basic
				// Multilingual Plane arrives as two separate surrogate events.
				foreach (var character in request.Text)
				{
					focusedElement.RaiseKeyDownEvent(VirtualKey.None, VirtualKeyModifiers.None, character);
					await Task.Delay(10);

					focusedElement.RaiseKeyUpEvent(VirtualKey.None, VirtualKeyModifiers.None, character);
					if (request.Interval > TimeSpan.Zero)
					{
						await Task.Delay(request.Interval);
					}
				}
				result = true;
			}

			// Send a reply
			await _remoteControlClient.SendMessage(new RequestTypeTextResponse(request.SequenceId, result));
		}
	}

	/// <summary>
	/// Resolves the element from a ref id and calls Invoke on its automation peer only when Action
	/// is empty and the peer implements IInvokeProvider. An unknown ref, a non-FrameworkElement or
	/// an unsupported action replies false.
	/// </summary>
	private async Task ProcessRequestElementAutomationPeerAction(Frame frame)
	{
		if (frame.TryGetContent(out RequestElementAutomationPeerAction? request)
			&& ClientHotReloadProcessorHelper.GetCurrentWindow()?.Content?.XamlRoot is { } xamlRoot)
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request automation peer action (a:{Action};ap:{ActionParameters};er:{ElementRef})", request.Action, request.ActionParameters, request.ElementRef);
			}

			var result = false;
			// Ref ids are the values written by TrackElementRef during a visual-tree snapshot; an
			// id never issued there fails this lookup.
			if (ElementRefRegistry.TryGetElement(request.ElementRef, out var element)
				&& element is FrameworkElement fe)
			{
				// We should eventually support more generic implementations
				// But for now we try to keep this minimal and only support IInvokeProvider for Button.

				if (string.IsNullOrEmpty(request.Action) // Currently the server only supports IInvokeProvider, so Action will always be empty
					&& fe.GetAutomationPeer() is IInvokeProvider invoker)
				{
					invoker.Invoke();
					result = true;
				}
				else if (this.Log().IsEnabled(LogLevel.Warning))
				{
					this.Log().LogWarning("The action [{Action}] is not supported on {Type}", request.Action, fe.GetType());
				}
			}

			// Send a reply
			await _remoteControlClient.SendMessage(new RequestElementAutomationPeerActionResponse(request.SequenceId, result));
		}
	}

	/// <summary>
	/// Same lookup as the action handler, but it invokes any IInvokeProvider peer without looking
	/// at an action name.
	/// </summary>
	private async Task ProcessRequestElementAutomationPeerDefaultAction(Frame frame)
	{
		if (frame.TryGetContent(out RequestElementAutomationPeerDefaultAction? request)
			&& ClientHotReloadProcessorHelper.GetCurrentWindow()?.Content?.XamlRoot is { } xamlRoot)
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request automation peer action (er:{ElementRef})", request.ElementRef);
			}

			var result = false;
			if (ElementRefRegistry.TryGetElement(request.ElementRef, out var element)
				&& element is FrameworkElement fe)
			{
				// We should eventually support more generic implementations
				// But for now we try to keep this minimal and only support IInvokeProvider for Button.
				if (fe.GetAutomationPeer() is IInvokeProvider invoker)
				{
					invoker.Invoke();
					result = true;
				}
				else
				{
					if (this.Log().IsEnabled(LogLevel.Warning))
					{
						this.Log().LogWarning("The action is not supported on {Type}", fe.GetType());
					}
				}
			}

			// Send a reply
			await _remoteControlClient.SendMessage(new RequestElementAutomationPeerDefaultActionResponse(request.SequenceId, result));
		}
	}

	/// <summary>
	/// The reply covers window title, process id and name, OS and framework descriptions, device
	/// form and platform. Uptime is UTC now minus the start time converted to UTC, so a process
	/// started at 10:00 local time reports 5 minutes at 10:05 local, whatever the time zone.
	/// </summary>
	private async Task ProcessRequestRuntimeInfo(Frame frame)
	{
		if (frame.TryGetContent(out RequestRuntimeInfo? request)
			&& ClientHotReloadProcessorHelper.GetCurrentWindow() is { } window)
		{
			var process = Process.GetCurrentProcess();

			var os = GetCurrentOSPlatform().ToString();

			// Send a reply
			await _remoteControlClient.SendMessage(new RequestRuntimeInfoResponse(
				request.SequenceId,
				window.Title,
				process.Id,
				RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")",
				RuntimeInformation.FrameworkDescription,
				AnalyticsInfo.DeviceForm,
				process.ProcessName,
				process.StartTime,
				DateTime.UtcNow - process.StartTime.ToUniversalTime(),
				os
				));
		}
	}

	/// <summary>
	/// Platforms are checked in a fixed order. Any other platform throws, the runtime-info handler
	/// stops, and ProcessFrame logs the exception without a reply.
	/// </summary>
	private static OSPlatform GetCurrentOSPlatform() =>
		RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OSPlatform.Windows :
		RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? OSPlatform.Linux :
		RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OSPlatform.OSX :
		RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD) ? OSPlatform.FreeBSD :
		throw new PlatformNotSupportedException($"Unknown OS platform: {RuntimeInformation.OSDescription}");

	/// <summary>
	/// Dumps the referenced element's DataContext as unindented XML; no reply is sent when the ref
	/// does not resolve to a FrameworkElement.
	/// </summary>
	private async Task ProcessGetElementDataContext(Frame frame)
	{
		if (frame.TryGetContent(out RequestGetElementDataContext? request)
			&& ClientHotReloadProcessorHelper.GetCurrentWindow() is { } window)
		{
			if (ElementRefRegistry.TryGetElement(request.ElementRef, out var element)
				&& element is FrameworkElement fe)
			{
				// A fresh set per request, so repeated-instance detection only spans a single
				// dump.
				var result = ExportDataContextTreeXml(fe.DataContext, new HashSet<object>());

				// Send a reply
				await _remoteControlClient.SendMessage(new RequestGetElementDataContextResponse(request.SequenceId, result.ToString(SaveOptions.DisableFormatting)));
			}
		}
	}

	/// <summary>
	/// Recursively turns an object graph into XML. Null becomes the text "!null!", and an instance
	/// already visited becomes a ref element that names its type. Strings, Uris, primitives,
	/// date/time types, decimal and enums become text. Any other object becomes an Object element
	/// with one child per readable public property.
	/// </summary>
	private static XNode ExportDataContextTreeXml(object? dataContext, HashSet<object> instances)
	{
		if (dataContext is null)
		{
			return new XText("!null!");
		}
		else if (instances.Contains(dataContext))
		{
			// Membership uses the objects' own Equals and GetHashCode, so two distinct instances
			// that compare equal also count as already visited.
			return new XElement("ref", new XAttribute("type", dataContext.GetType().FullName ?? "UnknownType"));
		}
		else if (dataContext is string str)
		{
			return new XText(str);
		}
		else if (dataContext is Uri uri)
		{
			return new XText(uri.OriginalString);
		}

		var type = dataContext.GetType();
		if (type.IsPrimitive || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(DateOnly) || type == typeof(TimeOnly) || type == typeof(TimeSpan) || type == typeof(decimal))
		{
			return new XText(dataContext.ToString() ?? "");
		}
		else if (type.IsEnum)
		{
			return new XText(dataContext.ToString() ?? "");
		}
		else
		{
			// Added before its properties are walked, so a property pointing back to this object
			// hits the ref branch instead of recursing forever.
			instances.Add(dataContext);
			var element = new XElement("Object", new XAttribute("type", type.FullName ?? type.Name));

			// Without binding flags, GetProperties returns the public instance and static
			// properties.
			foreach (var prop in type.GetProperties())
			{
				// Skips Type-valued properties, properties typed as a UIElement subclass, and any
				// property named Item with a getter. Item is the C# indexer name, which GetValue
				// cannot read without index arguments.
				if (prop is null
					|| prop.PropertyType == typeof(Type)
					|| prop.PropertyType.IsSubclassOf(typeof(UIElement))
					|| (prop.GetGetMethod() is not null && prop.Name == "Item"))
				{
					continue;
				}

				object? value;
				try
				{
					// A getter that throws only drops that property, not the whole dump.
					value = prop.GetValue(dataContext);
				}
				catch
				{
					continue;
				}

				// The declared type picks this branch, not the runtime value. For example, an int?
				// property is not primitive, so it is handled by the recursive branch below.
				if (prop.PropertyType.IsPrimitive
					|| prop.PropertyType == typeof(string)
					|| prop.PropertyType == typeof(DateTime)
					|| prop.PropertyType == typeof(DateTimeOffset)
					|| prop.PropertyType == typeof(DateOnly)
					|| prop.PropertyType == typeof(TimeOnly)
					|| prop.PropertyType == typeof(TimeSpan)
					|| prop.PropertyType == typeof(decimal))
				{
					var valueType = new XAttribute("type", BuildDisplayType(prop.PropertyType));
					// A null value yields an empty element, with the type attribute still added
					// for non-string types.
					var xProp = new XElement(prop.Name, value?.ToString() ?? string.Empty);
					element.Add(xProp);
					if (prop.PropertyType != typeof(string)) // strings are a special primitive type that doens't need additional type info
					{
						xProp.Add(valueType);
					}
					continue;
				}

				// Only the first item is exported, as a sample. The count attribute then
				// enumerates the whole sequence a second time. For example, three orders give
				// <Orders count="3"><Item><Object .../></Item></Orders>.
				if (value is IEnumerable enumerable && value is not string) // Strings are IEnumerable
				{
					var list = new XElement(prop.Name);
					foreach (var item in enumerable)
					{
						var itemNode = ExportDataContextTreeXml(item, instances);
						list.Add(new XElement("Item", itemNode));
						break;
					}
					list.Add(new XAttribute("count", enumerable.Cast<object>().Count()));
					element.Add(list);
				}
				else
				{
					// A null property value is passed as an empty string, so it becomes an empty
					// text node rather than "!null!".
					var resultNode = ExportDataContextTreeXml(value ?? string.Empty, instances);
					// Text results get a type attribute. For example, an int? holding 5 becomes
					// <Prop type="Int32?">5</Prop>.
					if (resultNode is XText)
					{
						var valueType = new XAttribute("type", BuildDisplayType(prop.PropertyType));
						var retElement = new XElement(prop.Name, resultNode, valueType);

						// Only types whose namespace does not start with "System" keep the ns
						// attribute. For example, an app enum value Active in MyApp.Models gives
						// ns="MyApp.Models".
						var nsElement = new XAttribute("ns", prop.PropertyType.Namespace ?? "global");
						if (prop.PropertyType.Namespace is not null
							&& !prop.PropertyType.Namespace.StartsWith("System", StringComparison.Ordinal))
						{
							retElement.Add(nsElement);
						}

						element.Add(retElement);
					}
					else
					{
						element.Add(new XElement(prop.Name, resultNode));
					}
				}
			}

			return element;
		}
	}

	/// <summary>
	/// Builds a C#-like display name. Nullable&lt;int&gt; gives "Int32?", List&lt;string&gt; gives
	/// "List&lt;String&gt;", and Dictionary&lt;string,int[]&gt; gives "Dictionary&lt;String,
	/// Int32[]&gt;", with generic arguments and array elements handled recursively.
	/// </summary>
	private static string BuildDisplayType(Type? propertyType)
	{
		if (propertyType is not null)
		{
			if (propertyType.IsGenericType)
			{
				if (propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					return BuildDisplayType(propertyType.GetGenericArguments()[0]) + "?";
				}
				else
				{
					var argument = string.Join(", ", propertyType.GetGenericArguments().Select(BuildDisplayType));
					// Removes the arity suffix, so "List`1" becomes "List".
					return propertyType.Name.Split('`')[0] + "<" + argument + ">";
				}
			}
			else if (propertyType.IsArray)
			{
				return BuildDisplayType(propertyType.GetElementType() ?? typeof(object)) + "[]";
			}
		}

		return propertyType!.Name;
	}

	/// <summary>
	/// Snapshots the tree from the top-most ancestor and replies with indented XML.
	/// </summary>
	private async Task ProcessRequestVisualTree(Frame frame)
	{
		if (frame.TryGetContent(out RequestGetVisualTree? request)
			&& ClientHotReloadProcessorHelper.GetCurrentWindow() is { } window
			&& window.Content?.XamlRoot is not null)
		{
			if (this.Log().IsEnabled(LogLevel.Debug))
			{
				this.Log().LogDebug("Request Visual Tree Snapshot (jmc:{JustMyCode}, bounds:{Bounds}, includeHidden:{IncludeHidden})", request.JustMyCode, request.IncludeBounds, request.IncludeHidden);
			}

			var top = window.Content.GetTopMostAncestor() as UIElement ?? window.Content;

			var result = EnumerateChildren(top, request.JustMyCode, request.IncludeBounds, request.IncludeHidden);

			// Send a reply
			await _remoteControlClient.SendMessage(new RequestGetVisualTreeResponse(request.SequenceId, result.ToString(SaveOptions.None)));
		}
	}

	/// <summary>
	/// Enumerates the instances of an element tree and returns an XML representation of that tree.
	/// </summary>
	/// <param name="element">The root element from which to start enumerating children.</param>
	/// <param name="justMyCode">if set to <c>true</c> user code is consider more important than library code.</param>
	/// <returns>An <see cref="XDocument"/> that represents the current instances of the children tree of the <paramref name="element"/>.</returns>
	/// <exception cref="System.ArgumentNullException">Null element.</exception>
	public static XDocument EnumerateChildren(UIElement element, bool justMyCode, bool includeBounds, bool includeHidden)
	{
		ArgumentNullException.ThrowIfNull(element);

		// The root is always emitted, even under justMyCode. Its bounds are fixed at 0,0,0,0
		// because every child bound is measured relative to it.
		var result = new XElement(element.GetType().Name, new XAttribute("ref", TrackElementRef(element)));
		if (includeBounds)
		{
			result.Add(new XAttribute("bounds", "0,0,0,0"));
		}

		AppendChildren(result, element, justMyCode, includeBounds, includeHidden, new Point());

		return new XDocument(result);
	}

	private static string TrackElementRef(UIElement root)
	{
		ArgumentNullException.ThrowIfNull(root);

		return ElementRefRegistry.GetOrCreateId(root);
	}

	/// <summary>
	/// Walks the visual tree depth-first, looking only at FrameworkElement children. Other
	/// UIElements are skipped together with their subtrees, and so are collapsed children unless
	/// includeHidden is set. Under justMyCode, non-user elements are omitted but their children are
	/// attached to the nearest emitted ancestor node. The origin accumulates layout-slot offsets: a
	/// parent slot at (10,20) and a child slot at (5,5) give the child X=15, Y=25.
	/// </summary>
	private static void AppendChildren(XElement parentNode, UIElement parentElement, bool justMyCode, bool includeBounds, bool includeHidden, Point origin)
	{
		var children = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parentElement)).Select(i => VisualTreeHelper.GetChild(parentElement, i));
		if (children is null)
		{
			return;
		}

		foreach (var child in children.OfType<FrameworkElement>())
		{
			if (child.Visibility == Visibility.Collapsed && !includeHidden)
			{
				continue;
			}

			var isUserCode = IsUserCode(child);
			// Computed even for skipped elements, because their hoisted children still need the
			// accumulated offset.
			var offset = child.GetLayoutSlotWithMarginsAndAlignments();

			if (!justMyCode || isUserCode)
			{
				var childElement = new XElement(child.GetType().Name, new XAttribute("ref", TrackElementRef(child)));
				if (includeBounds)
				{
					var offsetRect = offset.OffsetRect(origin);
					// Invariant culture with one decimal, for example "15.0,25.0,100.0,30.0", so
					// the output is the same in any locale.
					childElement.Add(new XAttribute("bounds", FormattableString.Invariant($"{offsetRect.X:0.0},{offsetRect.Y:0.0},{offsetRect.Width:0.0},{offsetRect.Height:0.0}")));
				}

				// The automation name wins over x:Name. When both are empty, no n attribute is
				// written.
				var name = AutomationProperties.GetName(child) is { Length: > 0 } automationName
					? automationName
					: (string.IsNullOrEmpty(child.Name) ? null : child.Name);
				if (name is not null)
				{
					childElement.Add(new XAttribute("n", name));
				}

				var text = GetElementText(child);
				if (!string.IsNullOrEmpty(text))
				{
					childElement.Add(new XAttribute("text", text));
				}

				parentNode.Add(childElement);

				AppendChildren(childElement, child, justMyCode, includeBounds, includeHidden, origin + new Point(offset.X, offset.Y));
			}
			else
			{
				// Target just my code, the element is not user code, skipping the actual element but recursing nested children
				AppendChildren(parentNode, child, justMyCode, includeBounds, includeHidden, origin + new Point(offset.X, offset.Y));
			}
		}
	}

	/// <summary>
	/// Gets the text a UI element is likely displaying.
	/// </summary>
	private static string? GetElementText(UIElement child)
	{
		// TextBlock and TextBox text is returned even when empty, and the caller drops empty
		// values. Content controls and presenters only yield text when their content is a
		// non-empty string or a TextBlock with text.
		if (child is TextBlock textBlock)
		{
			return textBlock.Text;
		}
		else if (child is TextBox textBox)
		{
			return textBox.Text;
		}
		else if (child is ContentControl contentControl)
		{
			if (contentControl.Content is string str && !string.IsNullOrEmpty(str))
			{
				return str;
			}

			if (contentControl.Content is TextBlock tb && !string.IsNullOrEmpty(tb.Text))
			{
				return tb.Text;
			}
		}
		else if (child is ContentPresenter contentPresenter)
		{
			if (contentPresenter.Content is string str && !string.IsNullOrEmpty(str))
			{
				return str;
			}
			if (contentPresenter.Content is TextBlock tb && !string.IsNullOrEmpty(tb.Text))
			{
				return tb.Text;
			}
		}

		return null;
	}

	private static bool IsUserCode(UIElement element)
	{
		if (element is FrameworkElement frameworkElement)
		{
			var baseUri = frameworkElement.BaseUri;
			if (baseUri is not null)
			{
				// Xaml files are compiled as x:Class files (partial classes extended with a XAML file) in Uno WASM.
				// The code is deployed in a 'library' (or better yet, the ms-appx://~package~/application assembly_filename_param)
				// and the 'views' are deployed in the root of the website (ms-appx:///name_of_the_page).
				// Then IsUserCode is only checking if the BaseUri is of the scheme `ms-appx` (absence of host) and
				// is not 'System' or 'Uno'.

				if (!string.Equals(baseUri.Scheme, "ms-appx", StringComparison.OrdinalIgnoreCase)
					|| !string.IsNullOrEmpty(baseUri.Host))
				{
					// Diagnostics are only for the 'ms-appx' (first party) packages.
					return false;
				}

				var path = baseUri.AbsolutePath;
				if (string.IsNullOrWhiteSpace(path))
				{
					return false;
				}

				// remove starting and ending '/' then split in segments
				var parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
				{
					return false;
				}

				// The first segment, in path order, that matches a loaded assembly name
				// case-insensitively.
				var assemblyName = parts.FirstOrDefault(s_LoadedAssemblyNames.Value.Contains);
				if (assemblyName is null)
				{
					return true;
				}

				return s_DebuggableAssemblyNames.Value.Contains(assemblyName);
			}
		}

		return false;
	}

	/// <summary>
	/// Built once on first use, so assemblies loaded afterwards are missing. Their path segments
	/// then look like plain folders and count as user code. Assemblies whose names cannot be read
	/// are left out.
	/// </summary>
	private static readonly Lazy<HashSet<string>> s_LoadedAssemblyNames = new(() =>
	{
		try
		{
			return AppDomain.CurrentDomain.GetAssemblies().Select(a =>
				{
					try { return a.GetName().Name; }
					catch { return null; }
				})
				.Where(n => !string.IsNullOrEmpty(n))
				.Select(n => n!)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
		}
		catch
		{
			return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}
	});

	/// <summary>
	/// Also built once on first use. An assembly counts as debuggable when its DebuggableAttribute
	/// enables JIT tracking, disables the optimizer, or sets any debugging mode beyond
	/// IgnoreSymbolStoreSequencePoints.
	/// </summary>
	private static readonly Lazy<HashSet<string>> s_DebuggableAssemblyNames = new(() =>
	{
		try
		{
			return AppDomain.CurrentDomain.GetAssemblies()
				.Where(a =>
				{
					try
					{
						var debuggableAttr = a.GetCustomAttributes(typeof(DebuggableAttribute), false)
							.OfType<DebuggableAttribute>()
							.FirstOrDefault();
						// That flag is masked out, so an assembly carrying only it is not treated
						// as debuggable.
						var debuggingMode = debuggableAttr?.DebuggingFlags & ~DebuggableAttribute.DebuggingModes.IgnoreSymbolStoreSequencePoints;

						return debuggableAttr is not null
							&& (debuggableAttr.IsJITTrackingEnabled
								|| debuggableAttr.IsJITOptimizerDisabled
								|| debuggingMode != (DebuggableAttribute.DebuggingModes.None));
					}
					catch
					{
						// Skip assemblies where attributes can't be read
						return false;
					}
				})
				.Select(a =>
				{
					try { return a.GetName().Name; }
					catch { return null; }
				})
				.Where(n => !string.IsNullOrEmpty(n))
				.Select(n => n!)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
		}
		catch
		{
			return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}
	});
}
