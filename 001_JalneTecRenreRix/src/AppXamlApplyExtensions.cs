/*
 * Runs a caller-supplied action on an Application and returns the same object, so setup can be
 * chained inside a single expression.
 */
namespace JalneTec.RenreRix
{
	internal static class AppXamlApplyExtensions
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Application XamlApply(this global::Microsoft.UI.Xaml.Application instance, global::JalneTec.RenreRix.AppXamlApplyExtensions.XamlApplyHandler0 handler)
		{
			handler(instance);
			return instance;
		}
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Application instance);
	}
}
