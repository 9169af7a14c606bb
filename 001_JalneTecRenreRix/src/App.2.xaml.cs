namespace JalneTec.RenreRix
{
	/// <summary>
	/// Lets a handler run against the application instance inside an expression and returns that
	/// same instance, so further calls can chain on it.
	/// </summary>
	internal static class App_8caaca8ae684a0604a5b9a19ea51322eXamlApplyExtensions
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static global::Microsoft.UI.Xaml.Application App_8caaca8ae684a0604a5b9a19ea51322e_XamlApply(this global::Microsoft.UI.Xaml.Application instance, global::JalneTec.RenreRix.App_8caaca8ae684a0604a5b9a19ea51322eXamlApplyExtensions.XamlApplyHandler0 handler)
		{
			handler(instance);
			return instance;
		}
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Application instance);
	}
}
