/*
 * Runs Velopack's startup hook, then sets up logging, then hosts App through Uno on X11;
 * SetWindowIcon is an extension method with an empty body.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Uno.UI.Hosting;
using Velopack;

namespace JalneTec.RenreRix;

public class Program
{
    static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        App.InitializeLogging();
        UnoPlatformHostBuilder.Create().App(() => new App()).UseX11().Build().Run();
    }
}

[EditorBrowsable(EditorBrowsableState.Never)]
public static class WindowExtensions
{
    public static void SetWindowIcon(this Microsoft.UI.Xaml.Window window) {}
}
