using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;

namespace JalneTec.RenreRix
{
    public partial class App : Application
    {
        /// <summary>
        /// Logical size in device-independent units; GetDpiScaling converts it to pixels before
        /// Resize.
        /// </summary>
        private const int WindowLogicalWidth = 760;
        private const int WindowLogicalHeight = 760;

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        public static Window MainWindow { get; private set; }

        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sends Uno's and the handlers' this.Log() lines to the console.
        /// </summary>
        public static void InitializeLogging()
        {
            var factory = LoggerFactory.Create(builder => builder.AddConsole());
            Uno.Extensions.LogExtensionPoint.AmbientLoggerFactory = factory;
            Uno.UI.Adapter.Microsoft.Extensions.Logging.LoggingAdapter.Initialize();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            MainWindow = new Window
            {
                Title = "DMX Core Connect"
            };
            MainWindow.Content = new MainPage();

            // With DEVSERVER_PORT set, the dev server's app-control requests are answered on this window.
            if (Uno.UI.RemoteControl.RemoteControlClient.Initialize() is { } devServer)
            {
                Uno.UI.App.Mcp.Client.Helpers.ClientHotReloadProcessorHelper.SetCurrentWindow(MainWindow);
                _ = new Uno.UI.App.Mcp.Client.MCPHandler(devServer);
            }

            if (OperatingSystem.IsMacOS())
            {
                try
                {
                    MacNativeMenu.Install("DMX Core Connect", null, () =>
                    {
                        // The menu callback arrives from the native side, so Exit is posted to the
                        // window's dispatcher; without a window or queue it runs directly.
                        Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = MainWindow?.DispatcherQueue;
                        if (dispatcherQueue is null)
                        {
                            Exit();
                            return;
                        }

                        dispatcherQueue.TryEnqueue(Exit);
                    });
                }
                catch
                {
                    // Keep the app usable if the native menu bridge cannot be installed.
                }
            }

            if (OperatingSystem.IsWindows())
            {
                MainWindow.AppWindow.SetIcon("Assets/iconLogo.targetsize-256.png");
            }

            // Scale logical window dimensions by the system DPI factor.
            try
            {
                // For example, 144 DPI on Windows gives 1.5, so the 760 by 760 window becomes 1140
                // by 1140 pixels.
                float scale = GetDpiScaling();
                MainWindow.AppWindow.Resize(new Windows.Graphics.SizeInt32
                {
                    Width = (int)(WindowLogicalWidth * scale),
                    Height = (int)(WindowLogicalHeight * scale),
                });
            }
            catch
            {
                // Ignore — platform may not support resize on launch; fall back to default.
            }

            MainWindow.Activate();
        }

        // Resolve the current display's DPI scaling factor on each platform.
        private static float GetDpiScaling()
        {
            if (OperatingSystem.IsMacOS())
            {
                // A null factor means the screen could not be queried, so the logical size is used
                // unscaled.
                return (float)(MacScreen.GetBackingScaleFactor() ?? 1.0);
            }
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // This reads the system DPI, not the DPI of the monitor the window lands on.
                    uint dpi = GetDpiForSystem();
                    // 96 DPI is scale 1.0; a zero reading falls back to 1.0 instead of dividing
                    // down to an empty window.
                    return dpi > 0 ? dpi / 96f : 1.0f;
                }
                catch
                {
                    return 1.0f;
                }
            }
            return 1.0f;
        }
    }
}
