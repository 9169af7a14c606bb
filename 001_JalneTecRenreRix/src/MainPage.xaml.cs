/*
 * Drives a status page that shows internet, sharing, device and traffic state from a
 * ConnectService. It also lists units found by a UnitBrowser, each with Open and Identify buttons.
 * On load both services start and a one-second timer calls RefreshStatus, which redraws the status
 * texts and the unit list and moves pending log lines into the log view. On unload the timer stops
 * and both services are disposed. A single background update check shows the update button only
 * when it returns a version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalneTec.RenreRix.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace JalneTec.RenreRix;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// RefreshStatus removes the oldest log rows until at most this many remain.
    /// </summary>
    private const int MaxLogEntries = 500;

    private readonly ConnectService connectService;
    private readonly UnitBrowser unitBrowser = new();
    private readonly UpdateService updateService = new();
    private DispatcherQueueTimer? refreshTimer;
    /// <summary>
    /// Fingerprint of the unit list last drawn; RefreshUnits rebuilds the rows only when the new
    /// fingerprint differs.
    /// </summary>
    private string unitListSignature = string.Empty;

    private static readonly SolidColorBrush GreenBrush = new(Microsoft.UI.Colors.LimeGreen);
    private static readonly SolidColorBrush RedBrush = new(Microsoft.UI.Colors.OrangeRed);
    private static readonly SolidColorBrush GrayBrush = new(Microsoft.UI.Colors.Gray);

    public MainPage()
    {
        InitializeComponent();
        // Field initializers run before the constructor body, so updateService already exists when
        // its version is passed here.
        connectService = new ConnectService(updateService.CurrentVersion);
        Loaded += MainPage_Loaded;
        Unloaded += MainPage_Unloaded;
    }

    private void MainPage_Loaded(object sender, RoutedEventArgs e)
    {
        VersionText.Text = "Version " + updateService.CurrentVersion;
        connectService.Start();
        unitBrowser.Start();

        // A dispatcher queue timer ticks on the page's UI thread, so RefreshStatus can touch
        // controls directly.
        refreshTimer = DispatcherQueue.CreateTimer();
        refreshTimer.Interval = TimeSpan.FromSeconds(1);
        refreshTimer.Tick += (_, _) => RefreshStatus();
        refreshTimer.Start();

        RefreshStatus();
        // The update check is not awaited, so loading finishes while the check and download run.
        _ = CheckForUpdateAsync();
    }

    private void ListsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The unit list gets 60% of the grid height left after 50 pixels, but never less than 90.
        // For example, a height of 350 gives 300 * 0.6 = 180, while 150 gives 60, which is raised
        // to 90.
        var available = Math.Max(0, e.NewSize.Height - 50);
        UnitListBorder.MaxHeight = Math.Max(90, available * 0.6);
    }

    private void MainPage_Unloaded(object sender, RoutedEventArgs e)
    {
        refreshTimer?.Stop();
        unitBrowser.Dispose();
        connectService.Dispose();
    }

    private void RefreshStatus()
    {
        InternetDot.Fill = connectService.InternetOk ? GreenBrush : RedBrush;
        InternetText.Text = connectService.InternetOk
            ? "This computer has internet access"
            : "No internet access on this computer";

        // The sharing indicator is set green on every refresh, whatever the other states are.
        ProxyDot.Fill = GreenBrush;
        string address = string.Join(", ", connectService.LocalAddresses);
        ProxyText.Text = $"Sharing on port {connectService.Port} - this computer: {address}";

        string? device = connectService.ConnectedDeviceAddress;
        if (device is not null)
        {
            DeviceDot.Fill = GreenBrush;
            DeviceText.Text = "DMX Core connected (" + device + ")";
        }
        else
        {
            DeviceDot.Fill = GrayBrush;
            DeviceText.Text = "Waiting for a DMX Core to connect...";
        }

        long up = connectService.BytesUp;
        long down = connectService.BytesDown;
        // Until any byte has moved either way, a placeholder text replaces the counters.
        TrafficText.Text = up == 0 && down == 0
            ? "No data relayed yet"
            : $"Sent {FormatBytes(up)}   Received {FormatBytes(down)}   ({connectService.ActiveConnections} active connections)";

        RefreshUnits();

        // Trimming after each added line keeps the list at MaxLogEntries, and each newly added
        // line is scrolled into view.
        foreach (string line in connectService.DrainLog())
        {
            LogList.Items.Add(new TextBlock { Text = line, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            while (LogList.Items.Count > MaxLogEntries)
            {
                LogList.Items.RemoveAt(0);
            }
            LogList.ScrollIntoView(LogList.Items[^1]);
        }
    }

    private void RefreshUnits()
    {
        if (!unitBrowser.BrowsingOk)
        {
            UnitsHintText.Text = "Network discovery unavailable (" + unitBrowser.BrowseError +
                                 ") - type the unit's address in your browser instead";
            return;
        }

        IReadOnlyList<DiscoveredUnit> units = unitBrowser.Current();
        // Only Key and Summary go into the fingerprint, so a change to other unit fields alone
        // does not redraw the rows.
        string sig = string.Join("\n", units.Select(x => x.Key + "|" + x.Summary));
        if (sig == unitListSignature)
        {
            return; // nothing changed, keep the buttons as they are
        }
        unitListSignature = sig;

        UnitsHintText.Text = units.Count == 0
            ? "No units found yet. Units on the same network appear here within a few seconds; Open goes to the web UI, Identify blinks the unit's LED."
            : $"{units.Count} unit{(units.Count == 1 ? "" : "s")} found. Open goes to the web UI, Identify blinks the unit's LED.";

        // Rows are rebuilt from scratch, so button handlers from the old rows are dropped along
        // with their rows.
        UnitList.Items.Clear();
        foreach (DiscoveredUnit unit in units)
        {
            UnitList.Items.Add(BuildUnitRow(unit));
        }
    }

    private Grid BuildUnitRow(DiscoveredUnit unit)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = unit.Name, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock
        {
            Text = unit.Host is not null ? unit.Summary + "  ·  " + unit.Host + ".local" : unit.Summary,
            FontSize = 12,
            Opacity = 0.8,
            TextWrapping = TextWrapping.Wrap
        });
        grid.Children.Add(text);

        var open = new Button { Content = "Open", VerticalAlignment = VerticalAlignment.Center };
        // Each handler captures the unit for its own row.
        open.Click += async (_, _) => await OpenUnitAsync(unit);
        Grid.SetColumn(open, 1);
        grid.Children.Add(open);

        var identify = new Button { Content = "Identify", VerticalAlignment = VerticalAlignment.Center };
        identify.Click += async (_, _) => await IdentifyUnitAsync(unit);
        Grid.SetColumn(identify, 2);
        grid.Children.Add(identify);

        return grid;
    }

    private async Task OpenUnitAsync(DiscoveredUnit unit)
    {
        try
        {
            // A malformed WebUrl throws in the Uri constructor, and that exception is logged here
            // like a launch failure.
            await Windows.System.Launcher.LaunchUriAsync(new Uri(unit.WebUrl));
        }
        catch (Exception ex)
        {
            AddLogLine("Could not open " + unit.WebUrl + ": " + ex.Message);
        }
    }

    private async Task IdentifyUnitAsync(DiscoveredUnit unit)
    {
        // IdentifyAsync reports failure by returning an error text, and success by returning null.
        string? error = await unitBrowser.IdentifyAsync(unit);
        AddLogLine(error is null
            ? unit.Name + " is blinking its LED for 30 seconds"
            : unit.Name + " did not answer the identify request (" + error + ")");
    }

    private void AddLogLine(string message)
    {
        // The "T" format is the current culture's long time pattern. Lines added here are not
        // trimmed to MaxLogEntries until the next refresh adds a drained line.
        LogList.Items.Add(new TextBlock { Text = DateTime.Now.ToString("T") + "  " + message, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        LogList.ScrollIntoView(LogList.Items[^1]);
    }

    private async Task CheckForUpdateAsync()
    {
        string? newVersion = await updateService.CheckAndDownloadAsync();
        if (newVersion is null)
        {
            return;
        }
        // Queuing the change on the page's dispatcher makes the button update run on the UI
        // thread, whichever thread the await resumed on.
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateButton.Content = "Restart to update to " + newVersion;
            UpdateButton.Visibility = Visibility.Visible;
        });
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        updateService.ApplyAndRestart();
    }

    /// <summary>
    /// Picks the largest unit below its next 1024 step. For example, 1536 bytes gives 1.5 KB, and 3
    /// * 1024^3 gives 3 GB. The GB value shows up to two decimals, the other units up to one.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes < 1024 ? $"{bytes} B" :
        bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB" :
        bytes < 1024 * 1024 * 1024 ? $"{bytes / (1024.0 * 1024):0.#} MB" :
        $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
}
