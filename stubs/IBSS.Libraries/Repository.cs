// Stand-in for the shared library's integration repository (systems, services, contracts,
// transport contracts, integrations) and the repository binding that events carry in their
// context, with the managers that keep them in the JSON store.
using System;
using System.Collections.Generic;
using System.Linq;
using IBSS.Libraries.Contracts.LogRestApi;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.Tables;
using Newtonsoft.Json;

namespace IBSS.Libraries.Model.Config
{
    public class System
    {
        public int? SystemId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
    }

    public class TransportContract
    {
        public int? TransportContractId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<MessageType> MessageTypes { get; set; } = new List<MessageType>();
        public List<EndPoint> EndPoints { get; set; } = new List<EndPoint>();
    }

    /// <summary>
    /// A service of a system: what it receives or sends, over which transport contracts, and the
    /// services it connects to.
    /// </summary>
    public class Service
    {
        public int? ServiceId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
        public Direction Direction { get; set; }
        public System System { get; set; }
        public List<TransportContract> TransportContracts { get; set; } = new List<TransportContract>();
        public List<Integration> Integrations { get; set; } = new List<Integration>();
        public List<Contract> Contracts { get; set; }
        public List<Service> ServiceRelationsInbound { get; set; } = new List<Service>();
        public List<Service> ServiceRelationsOutbound { get; set; } = new List<Service>();
        public List<CustomField> CustomFields { get; set; } = new List<CustomField>();
        public List<CustomMetaData> CustomMetaDatas { get; set; } = new List<CustomMetaData>();

        [JsonIgnore] public bool? IsInboundWithinSystem => Direction == Direction.Receive || Direction == Direction.TwoWayReceive ? true : Direction == Direction.Send || Direction == Direction.TwoWaySend ? false : (bool?)null;
        [JsonIgnore] public bool? IsOutboundWithinSystem => IsInboundWithinSystem.HasValue ? !IsInboundWithinSystem : null;

        /// <summary>
        /// Across systems a sending service connects to a receiving one (two-way to two-way);
        /// within one system a receiving service connects to a sending one.
        /// </summary>
        public bool CanConnectTo(Service target)
        {
            if (target == null) return false;
            var sameSystem = System?.SystemId != null && System.SystemId == target.System?.SystemId;
            if (!sameSystem)
            {
                return (Direction == Direction.Send && target.Direction == Direction.Receive)
                       || (Direction == Direction.TwoWaySend && target.Direction == Direction.TwoWayReceive);
            }
            return (Direction == Direction.Receive || Direction == Direction.TwoWayReceive)
                   && (target.Direction == Direction.Send || target.Direction == Direction.TwoWaySend);
        }
    }

    public class Contract
    {
        public int? ContractId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
        public System System { get; set; }
        public TransportContract TransportContract { get; set; }
        public List<Integration> Integrations { get; set; } = new List<Integration>();
        public Service Service { get; set; }
        public List<CustomField> CustomFields { get; set; } = new List<CustomField>();
        public List<CustomMetaData> CustomMetaDatas { get; set; } = new List<CustomMetaData>();
    }

    public class AutomappingOperation
    {
        public bool Create { get; set; }
        public bool Update { get; set; }
    }
}

namespace IBSS.Libraries.Model.Config.Comparers
{
    public class System_Id_Comparer : IEqualityComparer<Model.Config.System>
    {
        public bool Equals(Model.Config.System x, Model.Config.System y) => x?.SystemId == y?.SystemId;
        public int GetHashCode(Model.Config.System obj) => obj?.SystemId?.GetHashCode() ?? 0;
    }

    public class Integration_Id_Comparer : IEqualityComparer<Integration>
    {
        public bool Equals(Integration x, Integration y) => x?.IntegrationId == y?.IntegrationId;
        public int GetHashCode(Integration obj) => obj?.IntegrationId?.GetHashCode() ?? 0;
    }
}

namespace IBSS.Libraries.Model.Config.RepositoryParameters
{
    public static class RepositoryParameterKeys
    {
        public const string AutomappingOperationsOnIntegrations = "AutomappingOperationsOnIntegrations";
        public const string AutomappingOperationsOnServices = "AutomappingOperationsOnServices";
        public const string AutomappingOperationsOnSystems = "AutomappingOperationsOnSystems";
        public const string AutomappingOperationsOnContracts = "AutomappingOperationsOnContracts";
    }
}

namespace IBSS.Libraries.Contracts.LogRestApi.Context.RepositoryBinding
{
    public class BindSystem { public string Name { get; set; } }

    public class BindIntegration { public string Name { get; set; } }

    public class BindService_ExternalRelation
    {
        public string Name { get; set; }
        public BindSystem System { get; set; }
    }

    public class BindService_InternalRelation
    {
        public string Name { get; set; }
        public LogEventEndPointDirection? Direction { get; set; }
    }

    public class BindService_Contract
    {
        public string Name { get; set; }
        public LogEventEndPointDirection? Direction { get; set; }
        public BindSystem System { get; set; }
    }

    public class BindService
    {
        public string Name { get; set; }
        public LogEventEndPointDirection? Direction { get; set; }
        public BindIntegration Integration { get; set; }
        public BindSystem System { get; set; }
        public List<BindService_ExternalRelation> ExternalServiceRelations { get; set; }
        public List<BindService_InternalRelation> InternalServiceRelations { get; set; }
    }

    public class BindContract
    {
        public string Name { get; set; }
        public BindIntegration Integration { get; set; }
        public BindSystem System { get; set; }
        public BindService_Contract Service { get; set; }
    }

    /// <summary>
    /// The repository binding an event's context carries as JSON.
    /// </summary>
    public class RepositoryBinding
    {
        public string Name { get; set; }
        public BindService Service { get; set; }
        public BindContract Contract { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}

namespace IBSS.Libraries.Core
{
    /// <summary>
    /// Shared saving of repository rows: a row without an id gets the next free one, a row with
    /// one replaces the stored row.
    /// </summary>
    public abstract class RepositoryManager<T> : StoreManager<T> where T : class
    {
        private readonly Func<T, int?> getId;
        private readonly Action<T, int> setId;

        protected RepositoryManager(string connectionString, string user, string table, Func<T, int?> getId, Action<T, int> setId) : base(connectionString, user, table)
        {
            this.getId = getId;
            this.setId = setId;
        }

        public T Save(T row, Guid correlationId) => store.Update<T, T>(table, rows =>
        {
            var id = getId(row);
            if (id.HasValue)
            {
                rows.RemoveAll(r => getId(r) == id);
            }
            else
            {
                setId(row, rows.Select(getId).Where(i => i.HasValue).Select(i => i.Value).DefaultIfEmpty(0).Max() + 1);
            }
            rows.Add(row);
            return row;
        });
    }

    public class SystemManager : RepositoryManager<Model.Config.System>
    {
        public SystemManager(string connectionString, string user) : base(connectionString, user, "Systems", s => s.SystemId, (s, id) => s.SystemId = id) { }

        public Model.Config.System GetByName(string ourSystemName) => All().FirstOrDefault(s => s.Name == ourSystemName);
    }

    public class ServiceManager : RepositoryManager<Model.Config.Service>
    {
        public ServiceManager(string connectionString, string user) : base(connectionString, user, "Services", s => s.ServiceId, (s, id) => s.ServiceId = id) { }

        public Model.Config.Service GetByName(string ourSystemName) => All().FirstOrDefault(s => s.Name == ourSystemName);

        /// <summary>
        /// The services this one is related to: as the source of the relation (its outbound
        /// relations), as its target, or both when that is not known.
        /// </summary>
        public List<Model.Config.Service> GetAllServiceRelations(Model.Config.Service service, bool? asSource)
        {
            var stored = All().FirstOrDefault(s => s.ServiceId == service.ServiceId);
            if (stored == null) return new List<Model.Config.Service>();
            return asSource == true ? stored.ServiceRelationsOutbound : asSource == false ? stored.ServiceRelationsInbound : stored.ServiceRelationsInbound.Concat(stored.ServiceRelationsOutbound).ToList();
        }
    }

    public class ContractManager : RepositoryManager<Contract>
    {
        public ContractManager(string connectionString, string user) : base(connectionString, user, "Contracts", c => c.ContractId, (c, id) => c.ContractId = id) { }

        public Contract GetByName(string name) => All().FirstOrDefault(c => c.Name == name);

        public List<Contract> GetLightByService(int serviceId) => All().Where(c => c.Service?.ServiceId == serviceId).ToList();
    }

    public class EndPointManager : RepositoryManager<EndPoint>
    {
        public EndPointManager(string connectionString, string user) : base(connectionString, user, "EndPoints", e => e.EndPointId, (e, id) => e.EndPointId = id) { }

        public EndPoint GetById(int id) => All().FirstOrDefault(e => e.EndPointId == id);
    }

    public partial class IntegrationManager
    {
        public Integration GetByName(string name) => All().FirstOrDefault(i => i.Name == name);

        public List<Integration> GetAllByServiceId(int serviceId) => All().Where(i => i.ServiceIds.Contains(serviceId)).ToList();

        public Integration Save(Integration integration, Guid correlationId) => store.Update<Integration, Integration>(table, rows =>
        {
            if (integration.IntegrationId.HasValue) rows.RemoveAll(r => r.IntegrationId == integration.IntegrationId);
            else integration.IntegrationId = rows.Select(r => r.IntegrationId ?? 0).DefaultIfEmpty(0).Max() + 1;
            rows.Add(integration);
            return integration;
        });
    }

    public partial class CustomFieldManager
    {
        public List<CustomField> GetCustomFieldsByServiceId(int serviceId) => All().Where(f => f.ServiceId == serviceId).ToList();

        public List<CustomField> GetCustomFieldsByContractId(int contractId) => All().Where(f => f.ContractId == contractId).ToList();
    }

    public partial class CustomMetaDataManager
    {
        public List<CustomMetaData> GetCustomMetaDatasByServiceId(int serviceId) => All().Where(f => f.ServiceId == serviceId).ToList();

        public List<CustomMetaData> GetCustomMetaDatasByContractId(int contractId) => All().Where(f => f.ContractId == contractId).ToList();
    }
}
