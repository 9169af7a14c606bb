using System.Net;

namespace JalneTec.RenreRix.Services;

/// <summary>
/// One JalneTec unit found on the LAN via mDNS.
/// </summary>
/// <param name="Key">Identity across announcements — prefers the uuid TXT
/// value, then the serial, falling back to the display name.</param>
public sealed record DiscoveredUnit(
    string Key,
    string Name,
    string Serial,
    string Host,
    string Version,
    string Model,
    string HaRole,
    IPAddress Address,
    int Port,
    string IdentifyPath,
    string? LinkedUnitRole = null,
    string? MainUnitKey = null,
    string? MainUnitName = null)
{
    /// <summary>
    /// Role matching ignores case, so "Main" and "SATELLITE" both count; any other role, or none,
    /// yields null and Summary leaves it out.
    /// </summary>
    public string? LinkedUnitText => LinkedUnitRole?.ToLowerInvariant() switch
    {
        "main" => "Main Unit",
        "satellite" when !string.IsNullOrWhiteSpace(MainUnitName) => $"Satellite of {MainUnitName}",
        "satellite" => "Satellite Unit",
        _ => null
    };

    public string WebUrl => $"http://{new IPEndPoint(Address, Port)}/";

    /// <summary>
    /// IdentifyPath is appended straight after the port, so it must start with "/" to form a valid
    /// URL.
    /// </summary>
    public string IdentifyUrl => $"http://{new IPEndPoint(Address, Port)}{IdentifyPath}";

    /// <summary>One-line human description shown under the unit name.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string> { Name };
            if (!string.IsNullOrEmpty(Serial)) parts.Add($"serial {Serial}");
            parts.Add(new IPEndPoint(Address, Port).ToString());
            if (!string.IsNullOrEmpty(Version)) parts.Add(Version);
            if (!string.IsNullOrEmpty(Model)) parts.Add(Model);
            if (!string.IsNullOrEmpty(HaRole)) parts.Add($"HA {HaRole}");
            if (LinkedUnitText is not null) parts.Add(LinkedUnitText);
            return string.Join("  ·  ", parts);
        }
    }
}
