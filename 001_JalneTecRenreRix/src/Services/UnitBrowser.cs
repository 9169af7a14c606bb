/*
 * Watches the LAN over mDNS and turns matching announcements into DiscoveredUnit values, and sends
 * identify requests to chosen units. Start creates and starts the browser; if that throws,
 * BrowsingOk is false and BrowseError keeps the message. Each call to Current builds a fresh
 * snapshot from the browser's current services. It filters them by the vendor TXT value, picks an
 * address on a local IPv4 subnet, maps the TXT values into records, merges duplicate keys, fills
 * in main-unit names and sorts by name. Current returns an empty list before Start and after
 * Dispose, because it checks the browser field for null.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Haukcode.Mdns;

namespace JalneTec.RenreRix.Services;

/// <summary>
/// Watches for JalneTec units announcing themselves over mDNS and exposes
/// the current set of discovered units.
///
/// mDNS service type: _http._tcp. If the browser cannot be started,
/// BrowsingOk is false and BrowseError holds the reason.
/// </summary>
public sealed class UnitBrowser : IDisposable
{
    private const string ServiceType = "_http._tcp";
    private const string VendorKey = "vendor";
    private const string VendorValue = "jalnetec";
    /// <summary>
    /// Used when a unit sends no "identify" TXT value or only whitespace; IdentifyUrl appends it to
    /// the chosen address and port.
    /// </summary>
    private const string DefaultIdentifyPath = "/api/discovery/identify";

    private MdnsBrowser? browser;

    /// <summary>
    /// One client is shared by every identify request. The 5-second timeout makes a silent unit
    /// surface as an exception message from IdentifyAsync rather than a hang.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    public bool BrowsingOk { get; private set; }

    public string? BrowseError { get; private set; }

    public void Start()
    {
        try
        {
            browser = new MdnsBrowser(ServiceType);
            browser.Start();
            BrowsingOk = true;
        }
        catch (Exception ex)
        {
            BrowsingOk = false;
            BrowseError = ex.Message;
        }
    }

    /// <summary>Current snapshot of discovered units, sorted by name.</summary>
    public IReadOnlyList<DiscoveredUnit> Current()
    {
        if (browser is null) return Array.Empty<DiscoveredUnit>();

        // Read once per call, so every service in this snapshot is compared against the same
        // interface list.
        var subnets = LocalSubnets();
        var units = new List<DiscoveredUnit>();
        foreach (var service in browser.CurrentServices())
        {
            // Only services whose TXT "vendor" equals "jalnetec" (any case) are kept, since the
            // plain _http._tcp type also matches unrelated devices.
            if (!service.Properties.TryGetValue(VendorKey, out var vendor) ||
                !string.Equals(vendor, VendorValue, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A service that advertises no address at all is dropped from the snapshot.
            var address = SelectReachableAddress(service, subnets);
            if (address is null) continue;

            // TryGetValue leaves the variable null when a key is absent. The `!` below only quiets
            // the compiler, so Serial, Host, Version, Model and HaRole can hold null; Summary
            // tests them with IsNullOrEmpty.
            service.Properties.TryGetValue("name", out var name);
            service.Properties.TryGetValue("serial", out var serial);
            service.Properties.TryGetValue("host", out var host);
            service.Properties.TryGetValue("version", out var version);
            service.Properties.TryGetValue("model", out var model);
            service.Properties.TryGetValue("ha", out var ha);
            service.Properties.TryGetValue("uuid", out var unitUuid);
            service.Properties.TryGetValue("identify", out var identify);
            service.Properties.TryGetValue("role", out var linkedRole);
            service.Properties.TryGetValue("main", out var mainKey);
            service.Properties.TryGetValue("mainname", out var mainName);

            // When the TXT "name" is missing or blank, the mDNS instance name is shown instead.
            var displayName = string.IsNullOrWhiteSpace(name) ? service.InstanceName : name!;
            units.Add(new DiscoveredUnit(
                Key: unitUuid ?? serial ?? displayName,
                Name: displayName,
                Serial: serial!,
                Host: host!,
                Version: version!,
                Model: model!,
                HaRole: ha!,
                Address: address,
                Port: service.Port,
                IdentifyPath: string.IsNullOrWhiteSpace(identify) ? DefaultIdentifyPath : identify!,
                LinkedUnitRole: linkedRole,
                MainUnitKey: mainKey,
                MainUnitName: mainName));
        }

        // Grouping on Key ignores case, like the lookup below, so keys that differ only in case name
        // one unit.
        var deduped = units
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Built after deduplication, so ToDictionary cannot meet two keys that compare equal under
        // the same case-insensitive comparer.
        var byKey = deduped.ToDictionary(x => x.Key, x => x.Name, StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < deduped.Count; i++)
        {
            // Suppose a satellite sends main "abc" and another unit has key "ABC" and name "Rack
            // A". MainUnitName then becomes "Rack A" and replaces the TXT "mainname". If no unit
            // matches, the announced mainname stays.
            var itemKey = deduped[i].MainUnitKey;
            if (itemKey != null && byKey.TryGetValue(itemKey, out var resolved))
            {
                deduped[i] = deduped[i] with { MainUnitName = resolved };
            }
        }

        return deduped.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// Prefer an address in one of our local subnets.
    private static IPAddress? SelectReachableAddress(
        ServiceProfile service,
        IReadOnlyList<(IPAddress Address, IPAddress Mask)> local)
    {
        // Prefers the full address list and falls back to the single Address property when the
        // list is empty.
        IReadOnlyList<IPAddress> candidates =
            service.Addresses.Count > 0 ? service.Addresses
            : service.Address is not null ? new[] { service.Address }
            : Array.Empty<IPAddress>();
        if (candidates.Count == 0) return null;

        // Subnets form the outer loop, so the interface order decides which candidate wins when
        // several match. If none match, the first candidate is returned and the unit is still
        // listed.
        foreach (var (subnetAddress, subnetMask) in local)
        {
            foreach (var candidate in candidates)
            {
                if (IsSameSubnet(candidate, subnetAddress, subnetMask)) return candidate;
            }
        }
        return candidates[0];
    }

    private static List<(IPAddress Address, IPAddress Mask)> LocalSubnets()
    {
        var subnets = new List<(IPAddress Address, IPAddress Mask)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up and not loopback count, and only their IPv4 addresses
            // that carry a mask.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var info in nic.GetIPProperties().UnicastAddresses)
            {
                if (info.Address.AddressFamily == AddressFamily.InterNetwork && info.IPv4Mask is not null)
                {
                    subnets.Add((info.Address, info.IPv4Mask));
                }
            }
        }
        return subnets;
    }

    private static bool IsSameSubnet(IPAddress left, IPAddress right, IPAddress mask)
    {
        // An IPv6 candidate never matches, so it is chosen only by the first-candidate fallback.
        if (left.AddressFamily != AddressFamily.InterNetwork ||
            right.AddressFamily != AddressFamily.InterNetwork) return false;

        var a = left.GetAddressBytes();
        var b = right.GetAddressBytes();
        var m = mask.GetAddressBytes();
        for (var i = 0; i < 4; i++)
        {
            if ((a[i] & m[i]) != (b[i] & m[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// POSTs the identify request to the unit.
    /// Returns null on success, otherwise a short error string.
    /// </summary>
    public async Task<string?> IdentifyAsync(DiscoveredUnit unit)
    {
        try
        {
            // Sends a POST with no body. A non-success reply becomes a string such as "404 Not
            // Found".
            using var response = await httpClient.PostAsync(unit.IdentifyUrl, content: null);
            return response.IsSuccessStatusCode ? null : $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
        catch (Exception ex)
        {
            // Timeouts and connection failures come back as the exception message instead of being
            // thrown.
            return ex.Message;
        }
    }

    public void Dispose()
    {
        httpClient.Dispose();
        // The field is cleared first, so Current returns an empty list at once. Disposal then runs
        // on the thread pool with its exceptions swallowed, so Dispose does not wait for it.
        var old = browser;
        browser = null;
        if (old is not null) _ = Task.Run(() => { try { old.Dispose(); } catch { } });
    }
}
