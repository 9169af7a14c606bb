namespace RenreRix.Tests;

/// <summary>The tests that start the app or ConnectService bind port 1080, so they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Port1080
{
    public const string Name = "Port 1080";
}
