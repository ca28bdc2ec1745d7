using System.Net;

namespace ModuleShared;

public static class IPAddressExtensions
{
    /// <summary>
    /// Determines if this address is functionally the same as another, treating the wildcard addresses as colliding with any address
    /// </summary>
    public static bool CollidesWith(this IPAddress self, IPAddress other)
    {
        // A null on either side never collides.
        if (self == null || other == null) return false;
        if (self.Equals(other)) return true;
        // A wildcard on either side collides with any address, whatever the family.
        if (self.Equals(IPAddress.Any) || self.Equals(IPAddress.IPv6Any)) return true;
        if (other.Equals(IPAddress.Any) || other.Equals(IPAddress.IPv6Any)) return true;
        if (self.AddressFamily != other.AddressFamily) return false;
        return false;
    }
    /// <summary>
    /// An unparseable string never collides.
    /// </summary>
    public static bool CollidesWith(this IPAddress self, string other)
    {
        if (IPAddress.TryParse(other, out var otherAddr))
            return self.CollidesWith(otherAddr);
        return false;
    }
}
