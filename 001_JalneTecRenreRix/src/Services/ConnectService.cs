using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Haukcode.Mdns;

namespace JalneTec.RenreRix.Services;

/// <summary>
/// The proxy side of the DMX Core Connect pairing: listens for the DMX Core machine to connect and relays
/// its traffic, advertises the proxy on the local network, and monitors this computer's internet connection.
/// </summary>
public class ConnectService : IDisposable
{
    /// <summary>
    /// Well-known port the proxy listens on and that DMX Core connects to. The proxy is the server because
    /// typical AP isolation only allows clients to reach the gateway, not the other way around.
    /// </summary>
    public const int DefaultPort = 1080;

    /// <summary>
    /// A URL that is fast to respond, used to check whether there is an internet connection.
    /// </summary>
    private static readonly Uri InternetProbeUri = new("https://downloads.example/");

    /// <summary>
    /// DNS-SD service type that devices browse for. Changing it makes the proxy invisible to
    /// devices looking for the current name.
    /// </summary>
    private const string ServiceType = "_renrerix._tcp";

    private readonly Socks5Server server;
    private MdnsAdvertiser? advertiser;
    /// <summary>
    /// One token stops the relay, the probe loop and the probe delay, so cancelling it in Dispose
    /// ends all background work.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Log lines wait here until the page drains them. Access goes through logLock because the
    /// relay, the probe loop and the UI thread all add or read.
    /// </summary>
    private readonly List<string> pendingLog = new();
    private readonly object logLock = new();

    // Pools connections internally; Timeout covers each whole request
    private readonly HttpClient probeClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    public ConnectService(string version)
    {
        Version = version;
        server = new Socks5Server(DefaultPort, username: "", password: "", log: AddLog);
        // Only one device address is kept. If a second device connects, its address replaces the
        // first, and any disconnect clears the value to null.
        server.ClientPresenceChanged += (address, present) =>
        {
            ConnectedDeviceAddress = present ? address : null;
            AddLog(present ? $"DMX Core at {address} connected" : $"DMX Core at {address} disconnected");
        };
    }

    /// <summary>The proxy's version, advertised in the TXT record.</summary>
    public string Version { get; }

    /// <summary>The port the proxy listens on (the well-known <see cref="DefaultPort"/>).</summary>
    public int Port => DefaultPort;

    public bool InternetOk { get; private set; }
    public bool AdvertisingOk { get; private set; }

    /// <summary>The address of the DMX Core currently connected, or null when none is.</summary>
    public string? ConnectedDeviceAddress { get; private set; }

    public long BytesUp => server.BytesUp;

    public long BytesDown => server.BytesDown;

    public int ActiveConnections => server.ActiveConnections;

    /// <summary>All IPv4 addresses this computer answers on, as shown in the window to type into a device that can't find the proxy.</summary>
    public IReadOnlyList<string> LocalAddresses { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The local IPv4 addresses, best first: adapters with a default gateway before those without, then
    /// physical (Ethernet and Wi-Fi) adapters before others. Link-local addresses are left out.
    /// </summary>
    private static List<IPAddress> GetLocalAddressesByPreference()
    {
        // Loopback and tunnel adapters are skipped because a device on the local network cannot
        // reach their addresses.
        var ordered = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .SelectMany(nic =>
            {
                var properties = nic.GetIPProperties();
                bool hasGateway = properties.GatewayAddresses.Any(gateway =>
                    gateway.Address != null
                    && gateway.Address.AddressFamily == AddressFamily.InterNetwork
                    && !gateway.Address.Equals(IPAddress.Any));
                bool isPhysical = nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                return properties.UnicastAddresses
                    .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Where(addr => !addr.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(addr => (address: addr.Address, hasGateway, isPhysical));
            });

        // OrderBy is stable, so addresses with equal rank keep adapter order. Distinct runs after
        // sorting and keeps the first, best-ranked copy of an address found on more than one
        // adapter. Example: gateway+Wi-Fi, then no-gateway+Ethernet, then gateway+virtual sort as
        // gateway+Wi-Fi, gateway+virtual, Ethernet.
        return ordered
            .OrderByDescending(x => x.hasGateway)
            .ThenByDescending(x => x.isPhysical)
            .Select(x => x.address)
            .Distinct()
            .ToList();
    }

    public void Start()
    {
        // Computed once at start, so addresses that change later are not shown or advertised until
        // the next Start.
        var preferredAddresses = GetLocalAddressesByPreference();
        LocalAddresses = preferredAddresses.Select(addr => addr.ToString()).ToList();

        // Started without awaiting so the window is not blocked. A bind failure, such as the port
        // already in use, only shows up as a log line.
        _ = Task.Run(async () =>
        {
            try { await server.RunAsync(cts.Token); }
            catch (Exception ex) { AddLog($"Proxy failed to start on port {Port}: {ex.Message}"); }
        });

        try
        {
            // Identify this service by host name, in addition to the TXT record, so a device's
            // DNS-SD browser shows which computer it is.
            var txt = new Dictionary<string, string>
            {
                ["version"] = Version,
                ["auth"] = "0",
                ["computer"] = Environment.MachineName
            };
            // The port is cast to ushort. This works for 1080 but would wrap if Port were ever
            // outside 0 to 65535.
            var profile = new ServiceProfile(Environment.MachineName, ServiceType, (ushort)Port, txt);
            // Null when no address qualified. The log line then says "this computer" instead of an
            // address.
            var preferredAddress = preferredAddresses.FirstOrDefault();
            advertiser = new MdnsAdvertiser(profile, preferredAddress);
            advertiser.Start();
            AdvertisingOk = true;
            AddLog($"Discoverable as {Environment.MachineName} on {preferredAddress?.ToString() ?? "this computer"}");
        }
        catch (Exception ex)
        {
            // Advertising failure is not fatal. The relay keeps running, and the user is told to
            // enter the address manually.
            AdvertisingOk = false;
            AddLog($"Network discovery unavailable ({ex.Message}) - enter this computer's IP address manually on the DMX Core web page");
        }

        AddLog($"Ready - waiting for a DMX Core to connect on port {Port}");

        // The first probe runs right away. InternetOk starts false, so a working connection logs
        // "OK" once and a missing one logs nothing at first.
        _ = Task.Run(ProbeInternetLoop);
    }

    /// <summary>
    /// Periodically checks for an internet connection with a HEAD request (no response body), logging changes.
    /// </summary>
    private async Task ProbeInternetLoop()
    {
        // Only changes are logged, so a steady state adds no log lines every 15 seconds.
        while (!cts.IsCancellationRequested)
        {
            var ok = false;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, InternetProbeUri);
                // The response is not disposed. HEAD has no body, so only headers are read.
                var response = await probeClient.SendAsync(request, cts.Token);
                ok = response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
            catch { ok = false; }
            if (ok != InternetOk)
            {
                InternetOk = ok;
                AddLog(ok ? "Internet connection OK" : "No internet connection on this computer!");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(15), cts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void AddLog(string message)
    {
        // Uses the local time in long-time format, taken when the line is queued and not when it
        // is displayed.
        lock (logLock) pendingLog.Add($"{DateTime.Now:T}  {message}");
    }

    /// <summary>Returns and clears the log entries added since the last call, for the page to display.</summary>
    public IReadOnlyList<string> DrainLog()
    {
        lock (logLock)
        {
            // Returns the shared empty array when there is nothing to show, so polling allocates
            // nothing.
            if (pendingLog.Count == 0) return Array.Empty<string>();
            // The list is copied inside the lock, so the caller gets a snapshot that later AddLog
            // calls cannot change.
            var result = pendingLog.ToList();
            pendingLog.Clear();
            return result;
        }
    }

    /// <summary>
    /// Stops the listener and advertising, and releases resources.
    /// </summary>
    public void Dispose()
    {
        // Cancel comes before disposing the client, so the probe loop sees cancellation rather
        // than an ObjectDisposedException.
        cts.Cancel();
        probeClient.Dispose();
        // The field is cleared before disposal, so a second Dispose call does not dispose the
        // advertiser twice.
        var advertiserToDispose = advertiser;
        advertiser = null;
        if (advertiserToDispose != null)
            _ = Task.Run(() => { try { advertiserToDispose.Dispose(); } catch { } });
    }
}
