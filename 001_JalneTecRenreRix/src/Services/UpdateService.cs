/*
 * Checks a per-platform Velopack feed for a newer release, downloads it, and later applies it and
 * restarts. CheckAndDownloadAsync stores the manager and the found update in fields.
 * ApplyAndRestart uses those fields, so it does nothing unless a check has found an update.
 * CurrentVersion builds its own throwaway manager and does not touch that state.
 */
using System.Runtime.InteropServices;
using Velopack;
using Velopack.Sources;

namespace JalneTec.RenreRix.Services;

/// <summary>
/// Wraps Velopack to check for, download and apply updates from the
/// release feed for the current platform.
/// </summary>
public class UpdateService
{
    private UpdateManager? manager;
    private UpdateInfo? pendingUpdate;

    /// <summary>
    /// The channel only separates macOS from Windows. The feed URL below also tells macOS Arm64
    /// from x64.
    /// </summary>
    private static string Channel => RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
        ? "osx"
        : "win";

    private static string FeedUrl
    {
        get
        {
            var platform = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                    ? "osx-arm64"
                    : "osx-x64"
                : "win";
            return $"https://downloads.jalnetec.example/velopack/connect/{platform}";
        }
    }

    public string CurrentVersion
    {
        get
        {
            try
            {
                var m = new UpdateManager(FeedUrl);
                if (m.IsInstalled && m.CurrentVersion is not null)
                    return m.CurrentVersion.ToString();
            }
            catch { }
            // Reached when the app is not installed, the manager has no version, or it throws. It
            // reports three parts of the assembly version, or "dev" when there is none.
            return typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "dev";
        }
    }

    public async Task<string?> CheckAndDownloadAsync()
    {
        try
        {
            var options = new UpdateOptions { ExplicitChannel = Channel };
            manager = new UpdateManager(new SimpleWebSource(FeedUrl), options);

            if (!manager.IsInstalled)
                return null;

            // Overwritten on every check. It is null when no newer release exists, and
            // ApplyAndRestart then does nothing.
            pendingUpdate = await manager.CheckForUpdatesAsync();
            if (pendingUpdate is null)
                return null;

            await manager.DownloadUpdatesAsync(pendingUpdate);
            return pendingUpdate.TargetFullRelease.Version.ToString();
        }
        catch
        {
            // Any failure returns null, the same result as "no update", so the caller cannot tell
            // them apart.
            return null;
        }
    }

    public void ApplyAndRestart()
    {
        if (manager is not null && pendingUpdate is not null)
            manager.ApplyUpdatesAndRestart(pendingUpdate);
    }
}
