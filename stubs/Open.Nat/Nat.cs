// Stand-in for the Open.Nat library (UPnP and PMP port mapping). No router can be reached from
// this machine, so discovery finds one router that lives in this process: nothing is sent off the
// machine. It keeps the mappings it is given, as a router would, with their lifetimes.
using ModuleShared;

namespace Open.Nat
{
    public enum PortMapper
    {
        Pmp = 1,
        Upnp = 2,
    }

    public class NatDeviceNotFoundException : Exception
    {
        public NatDeviceNotFoundException() : base("No NAT device was found.") { }
    }

    public class Mapping
    {
        public Mapping(PortProtocol protocol, int privatePort, int publicPort, int lifetime, string description)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Lifetime = lifetime;
            Description = description;
            Expiration = lifetime == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(lifetime);
        }

        public Mapping(PortProtocol protocol, int privatePort, int publicPort, string description)
            : this(protocol, privatePort, publicPort, 0, description)
        {
        }

        public PortProtocol Protocol { get; }
        public int PrivatePort { get; }
        public int PublicPort { get; }
        public int Lifetime { get; }
        public string Description { get; }
        public DateTime Expiration { get; }

        /// <summary>
        /// A lifetime of 0 never expires.
        /// </summary>
        public bool IsExpired() => Expiration < DateTime.UtcNow;
    }

    public class NatDevice
    {
        private readonly List<Mapping> mappings = new();

        internal NatDevice() { }

        public Task CreatePortMapAsync(Mapping mapping)
        {
            lock (mappings)
            {
                mappings.RemoveAll(m => m.Protocol == mapping.Protocol && m.PublicPort == mapping.PublicPort);
                mappings.Add(mapping);
            }
            return Task.CompletedTask;
        }

        public Task DeletePortMapAsync(Mapping mapping)
        {
            lock (mappings)
            {
                mappings.RemoveAll(m => m.Protocol == mapping.Protocol && m.PublicPort == mapping.PublicPort);
            }
            return Task.CompletedTask;
        }

        public Task<Mapping?> GetSpecificMappingAsync(PortProtocol protocol, int publicPort)
        {
            lock (mappings)
            {
                return Task.FromResult(mappings.FirstOrDefault(m => m.Protocol == protocol && m.PublicPort == publicPort && !m.IsExpired()));
            }
        }

        public Task<IEnumerable<Mapping>> GetAllMappingsAsync()
        {
            lock (mappings)
            {
                return Task.FromResult<IEnumerable<Mapping>>(mappings.ToList());
            }
        }
    }

    public class NatDiscoverer
    {
        /// <summary>
        /// The one router of this machine, shared by every discoverer in the process.
        /// </summary>
        private static readonly NatDevice LocalRouter = new();

        public Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new NatDeviceNotFoundException();
            }
            return Task.FromResult(LocalRouter);
        }
    }
}
