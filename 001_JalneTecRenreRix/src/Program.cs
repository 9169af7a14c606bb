using System.ComponentModel;
using Microsoft.UI.Xaml;

namespace JalneTec.RenreRix;

public class Program
{
    static void Main(string[] args)
    {
        App.InitializeLogging();
        Microsoft.UI.Xaml.Application.Start(static _ => new App());
    }
}

[EditorBrowsable(EditorBrowsableState.Never)]
public static class WindowExtensions
{
    public static void SetWindowIcon(this Microsoft.UI.Xaml.Window window) {}
}
