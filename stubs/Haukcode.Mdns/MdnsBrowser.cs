// Stand-in for the Haukcode.Mdns package, which isn't served here (see ServiceProfile.cs).
using System.Net;
using Makaretu.Dns;

namespace Haukcode.Mdns;

/// <summary>
/// Keeps every instance of one service type that is answered or announced on the network, with its
/// TXT properties, SRV port and the addresses of the SRV target. A goodbye (PTR with TTL 0) removes it.
/// </summary>
public sealed class MdnsBrowser : IDisposable
{
    private readonly DomainName serviceName;
    private readonly MulticastService mdns = new();
    private readonly object gate = new();
    private readonly HashSet<DomainName> instances = new();
    private readonly Dictionary<DomainName, SRVRecord> srvRecords = new();
    private readonly Dictionary<DomainName, TXTRecord> txtRecords = new();
    private readonly Dictionary<DomainName, HashSet<IPAddress>> hostAddresses = new();

    public MdnsBrowser(string serviceType)
    {
        serviceName = DomainName.Join(serviceType, "local");
        mdns.AnswerReceived += OnAnswer;
    }

    public void Start()
    {
        mdns.Start();
        mdns.SendQuery(serviceName, type: DnsType.PTR);
    }

    public IReadOnlyList<ServiceProfile> CurrentServices()
    {
        lock (gate)
        {
            return instances.Select(instance =>
            {
                srvRecords.TryGetValue(instance, out var srv);
                var txt = new Dictionary<string, string>();
                if (txtRecords.TryGetValue(instance, out var txtRecord))
                {
                    foreach (var entry in txtRecord.Strings)
                    {
                        var equals = entry.IndexOf('=');
                        txt[equals < 0 ? entry : entry[..equals]] = equals < 0 ? string.Empty : entry[(equals + 1)..];
                    }
                }
                return new ServiceProfile(instance.Labels[0], serviceName.ToString(), srv?.Port ?? 0, txt)
                {
                    Addresses = srv is not null && hostAddresses.TryGetValue(srv.Target, out var addresses)
                        ? addresses.ToList()
                        : Array.Empty<IPAddress>(),
                };
            }).ToList();
        }
    }

    private void OnAnswer(object? sender, MessageEventArgs e)
    {
        var wanted = new List<DomainName>();
        lock (gate)
        {
            foreach (var record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
            {
                switch (record)
                {
                    case PTRRecord ptr when ptr.Name == serviceName:
                        if (ptr.TTL == TimeSpan.Zero)
                        {
                            instances.Remove(ptr.DomainName);
                        }
                        else if (instances.Add(ptr.DomainName))
                        {
                            wanted.Add(ptr.DomainName);
                        }
                        break;
                    case SRVRecord srv:
                        srvRecords[srv.Name] = srv;
                        break;
                    case TXTRecord txt:
                        txtRecords[txt.Name] = txt;
                        break;
                    case AddressRecord address:
                        if (!hostAddresses.TryGetValue(address.Name, out var set))
                        {
                            hostAddresses[address.Name] = set = new HashSet<IPAddress>();
                        }
                        set.Add(address.Address);
                        break;
                }
            }
            wanted.RemoveAll(instance => srvRecords.ContainsKey(instance) && txtRecords.ContainsKey(instance));
        }

        // An instance that came without its SRV or TXT in the same message is asked for them.
        foreach (var instance in wanted)
        {
            mdns.SendQuery(instance, type: DnsType.SRV);
            mdns.SendQuery(instance, type: DnsType.TXT);
        }
    }

    public void Dispose()
    {
        mdns.AnswerReceived -= OnAnswer;
        mdns.Dispose();
    }
}
