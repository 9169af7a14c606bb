// Stand-in for the Haukcode.Mdns package, which isn't served here (see ServiceProfile.cs).
using System.Net;
using Makaretu.Dns;

namespace Haukcode.Mdns;

/// <summary>
/// Answers mDNS queries for one service instance (PTR, SRV, TXT and A records) and announces it on
/// Start. Dispose stops answering.
/// </summary>
public sealed class MdnsAdvertiser : IDisposable
{
    private readonly MulticastService mdns = new();
    private readonly ServiceDiscovery discovery;
    private readonly Makaretu.Dns.ServiceProfile profile;

    /// <param name="preferredAddress">The address for the A record; null gives all of this computer's addresses.</param>
    public MdnsAdvertiser(ServiceProfile service, IPAddress? preferredAddress)
    {
        discovery = new ServiceDiscovery(mdns);
        profile = new Makaretu.Dns.ServiceProfile(service.InstanceName, service.ServiceType, service.Port,
            preferredAddress is null ? null : new[] { preferredAddress });
        foreach (var (key, value) in service.Properties)
        {
            profile.AddProperty(key, value);
        }
    }

    public void Start()
    {
        discovery.Advertise(profile);
        mdns.Start();
        discovery.Announce(profile);
    }

    public void Dispose()
    {
        discovery.Dispose();
        mdns.Dispose();
    }
}
