#pragma warning disable 1591 // Ignore missing XML comment warnings
namespace JalneTec.RenreRix
{
    [global::System.CodeDom.Compiler.GeneratedCode("Uno.UI.SourceGenerators.XamlGenerator.XamlCodeGeneration", "7.0")]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
	public  sealed class GlobalStaticResources
	{
		private static bool _initialized;
		private static bool _stylesRegistered;
		private static bool _dictionariesRegistered;

		internal static global::Uno.UI.Xaml.XamlParseContext __ParseContext_ {get;}

		internal static T __PreserveProperties<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties)] T>(T value)
		{
			// This method preserves the public properties of the type T, in case the caller is AOT
			// compiled while the callee is a dynamic library (e.g. NuGet package or app-extension).
			// It is useful for types that are instantiated and accessed from XAML.
			return value;
		}

#pragma warning restore 1591 // Ignore missing XML comment warnings

		static GlobalStaticResources()
		{
			// The parse context is set before Initialize runs, so anything Initialize triggers
			// already has the assembly name available.
			__ParseContext_ = new global::Uno.UI.Xaml.XamlParseContext()
			{
				AssemblyName = "RenreRix"
			};
			Initialize();
		}

		public static void Initialize()
		{
			// The flag makes repeated calls no-ops. It is not locked, so two threads calling at
			// once could both pass this check.
			if (!_initialized)
			{
				_initialized = true;
				// Every library's Initialize runs before any RegisterDefaultStyles, and all styles
				// register before any resource dictionaries, so each later step can rely on the
				// earlier ones having run for all three libraries.
				global::Uno.UI.GlobalStaticResources.Initialize();
				global::Uno.UI.Extras.GlobalStaticResources.Initialize();
				global::Uno.WinUI.Graphics2DSK.GlobalStaticResources.Initialize();
				// The resource registration steps can be deferred if none of the resources are accessed before this point.
				global::Uno.UI.GlobalStaticResources.RegisterDefaultStyles();
				global::Uno.UI.Extras.GlobalStaticResources.RegisterDefaultStyles();
				global::Uno.WinUI.Graphics2DSK.GlobalStaticResources.RegisterDefaultStyles();
				global::Uno.UI.GlobalStaticResources.RegisterResourceDictionariesBySource();
				global::Uno.UI.Extras.GlobalStaticResources.RegisterResourceDictionariesBySource();
				global::Uno.WinUI.Graphics2DSK.GlobalStaticResources.RegisterResourceDictionariesBySource();
			}
		}

		/// <summary>
		/// Only flips the flag and registers nothing; callers may still invoke it.
		/// </summary>
		public static void RegisterDefaultStyles() // Deprecated -- no-op
		{
			if (!_stylesRegistered) 
			{
				_stylesRegistered = true;
			}
		}

		/// <summary>
		/// Like RegisterDefaultStyles, this only records that it was called.
		/// </summary>
		public static void RegisterResourceDictionariesBySource()
		{
			if (!_dictionariesRegistered) 
			{
				_dictionariesRegistered = true;
			}
		}

		internal static void RegisterResourceDictionariesBySourceLocal() 
		{

		}
	}
}
