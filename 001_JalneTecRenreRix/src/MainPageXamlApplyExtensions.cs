/*
 * Lets each kind of page element be configured by an arbitrary action in the middle of the
 * expression that builds it. The elements covered are rows, columns, text, panels, shapes,
 * setters, styles, lists, borders, grids, buttons and the page itself. Every overload calls its
 * handler once, synchronously, on the given instance and then returns that same instance, so calls
 * can be nested or chained while a tree of elements is assembled. Each overload takes its own
 * delegate type, so the receiver's static type picks the overload and the lambda's parameter keeps
 * that exact type. Nothing is stored between calls.
 */
namespace JalneTec.RenreRix
{
	internal static class MainPageXamlApplyExtensions
	{
		/// <summary>
		/// Inlining is requested so the wrapper adds no call of its own; behaviour is the same
		/// either way.
		/// </summary>
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.RowDefinition XamlApply(this global::Microsoft.UI.Xaml.Controls.RowDefinition instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler0 handler)
		{
			// A null handler makes this invocation throw, and any exception from the handler
			// propagates before the instance is returned.
			handler(instance);
			// Returns the receiver itself rather than a copy, so whatever the handler changed is
			// visible on the returned object.
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.TextBlock XamlApply(this global::Microsoft.UI.Xaml.Controls.TextBlock instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler1 handler)
		{
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.StackPanel XamlApply(this global::Microsoft.UI.Xaml.Controls.StackPanel instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler2 handler)
		{
			// The handler receives the instance even when it is null, because an extension method
			// can be called on a null receiver.
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Shapes.Ellipse XamlApply(this global::Microsoft.UI.Xaml.Shapes.Ellipse instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler3 handler)
		{
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Setter XamlApply(this global::Microsoft.UI.Xaml.Setter instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler4 handler)
		{
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Style XamlApply(this global::Microsoft.UI.Xaml.Style instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler5 handler)
		{
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.ListView XamlApply(this global::Microsoft.UI.Xaml.Controls.ListView instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler6 handler)
		{
			// Any items or settings the handler applies are already in place when the list comes
			// back to the enclosing expression.
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.Border XamlApply(this global::Microsoft.UI.Xaml.Controls.Border instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler7 handler)
		{
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.Grid XamlApply(this global::Microsoft.UI.Xaml.Controls.Grid instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler8 handler)
		{
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.ColumnDefinition XamlApply(this global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler9 handler)
		{
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.Button XamlApply(this global::Microsoft.UI.Xaml.Controls.Button instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler10 handler)
		{
			// Anything the handler does, such as subscribing to events, happens when this call is
			// evaluated, not when the button is later shown.
			handler(instance);
			return instance;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Controls.Page XamlApply(this global::Microsoft.UI.Xaml.Controls.Page instance, global::JalneTec.RenreRix.MainPageXamlApplyExtensions.XamlApplyHandler11 handler)
		{
			// Calling XamlApply twice on the same page runs both handlers in order on the one
			// object.
			handler(instance);
			return instance;
		}
		/// <summary>
		/// One delegate type per element type keeps the overloads distinct: for example, a Grid
		/// receiver binds a lambda to XamlApplyHandler8, and its parameter is typed as Grid.
		/// </summary>
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.RowDefinition instance);
		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.TextBlock instance);
		public delegate void XamlApplyHandler2(global::Microsoft.UI.Xaml.Controls.StackPanel instance);
		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Shapes.Ellipse instance);
		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Setter instance);
		public delegate void XamlApplyHandler5(global::Microsoft.UI.Xaml.Style instance);
		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.ListView instance);
		public delegate void XamlApplyHandler7(global::Microsoft.UI.Xaml.Controls.Border instance);
		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.Grid instance);
		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);
		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.Button instance);
		/// <summary>
		/// The delegate numbers follow the order of the overloads above, from RowDefinition at 0 to
		/// Page at 11.
		/// </summary>
		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
