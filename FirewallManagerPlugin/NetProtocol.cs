namespace InstanceManagerPlugin
{
    /// <summary>
    /// The IP family (or, for Windows firewall rules, the transport) a firewall rule applies to.
    /// </summary>
    public enum NetProtocol
    {
        IPv4,
        IPv6,
        TCP,
    }
}
