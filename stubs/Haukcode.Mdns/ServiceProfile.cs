// Stand-in for the Haukcode.Mdns package, which isn't served here: the members that ConnectService
// and UnitBrowser use, with the wire work handed to Makaretu.Dns.Multicast.
using System.Net;

namespace Haukcode.Mdns;

/// <summary>A DNS-SD service instance: the one to advertise, or one that a browser found.</summary>
public sealed class ServiceProfile
{
    public ServiceProfile(string instanceName, string serviceType, ushort port, IDictionary<string, string> txt)
    {
        InstanceName = instanceName;
        ServiceType = serviceType;
        Port = port;
        Properties = new Dictionary<string, string>(txt, StringComparer.OrdinalIgnoreCase);
    }

    public string InstanceName { get; }

    public string ServiceType { get; }

    public ushort Port { get; }

    /// <summary>The TXT record's key=value pairs.</summary>
    public IReadOnlyDictionary<string, string> Properties { get; }

    /// <summary>The addresses of the SRV target, as far as a browser has seen them.</summary>
    public IReadOnlyList<IPAddress> Addresses { get; init; } = Array.Empty<IPAddress>();

    public IPAddress? Address => Addresses.FirstOrDefault();
}
