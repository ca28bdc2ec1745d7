/*
 * Applies a repository binding carried in an event's context properties, creating or updating the
 * integration, system, service or contract it names and linking the event's message type and
 * endpoint to a transport contract. RepositoryBinding is the entry point. It parses the binding
 * from a JSON context value or from individual context keys, resolves each named entity by name
 * through the app cache, creates the missing ones when the automapping operations allow it, and
 * saves on update only when a step reported a change. Managers are built lazily per helper
 * instance from the connection string and domain user. A binding that has been fully applied is
 * remembered for ten minutes by the hash of its JSON, so a repeat skips all repository work.
 */
using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Common.Data;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Contracts.LogRestApi;
using IBSS.Libraries.Contracts.LogRestApi.Context.RepositoryBinding;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.Comparers;
using IBSS.Libraries.Model.Config.Interfaces;
using IBSS.Libraries.Model.Config.RepositoryParameters;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Model.Log.MessageProcessing;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Utils.Helpers;
using LazyCache;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gallerel.Service.LoggingService.Helpers
{
    using RepositoryBinding = IBSS.Libraries.Contracts.LogRestApi.Context.RepositoryBinding;
    using Service = IBSS.Libraries.Model.Config.Service;
    using System = IBSS.Libraries.Model.Config.System;

    /// <summary>
    /// Holds one cache wrapper and one lazily created manager of each kind. All repository reads
    /// and writes for binding go through these managers.
    /// </summary>
    public class RepositoryBindingHelper
    {
        /// <summary>
        /// The logger is static and named by a fixed string, so every instance writes to the same
        /// log4net logger.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("RepositoryBindingHelper");
        /// <summary>
        /// Both values are passed, in this order, to the constructor of every manager that
        /// GetManager creates.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _domainUser;

        /// <summary>
        /// Wraps the cache that CacheManager returns for the connection string. Every lookup below
        /// uses string keys such as "Service_" plus a name. Because the same key can be filled by
        /// different calls, whichever call fills a key first decides its expiry.
        /// </summary>
        internal IAppCache _cache;

        /// <summary>
        /// Only ConnectionString is read from the settings, even though they are passed by
        /// reference.
        /// </summary>
        public RepositoryBindingHelper(ref IServiceSettings settings, string domainUser)
        {
            this._connectionString = settings.ConnectionString;
            this._domainUser = domainUser;

            _cache = new CachingService(CacheManager.Instance.GetCache(_connectionString));
        }

        /// <summary>
        /// This property and the manager properties below create their manager on first access.
        /// Later accesses reuse the instance stored in the private field that is passed to
        /// GetManager by reference.
        /// </summary>
        internal AuditManager AuditManager
        {
            get
            {
                return GetManager<AuditManager>(ref this._privateAuditManager);
            }
        }
        private AuditManager _privateAuditManager;

        internal SystemParameterManager SystemParameterManager
        {
            get
            {
                return GetManager<SystemParameterManager>(ref this.privateSystemParameterManager);
            }
        }
        private SystemParameterManager privateSystemParameterManager;

        internal RepositoryParameterManager _repositoryParameterManager
        {
            get
            {
                return GetManager<RepositoryParameterManager>(ref this.privateRepositoryParameterManager);
            }
        }
        private RepositoryParameterManager privateRepositoryParameterManager;

        internal IntegrationManager _integrationManager
        {
            get
            {
                return GetManager<IntegrationManager>(ref this.privateIntegrationManager);
            }
        }
        private IntegrationManager privateIntegrationManager;

        internal ServiceManager _serviceManager
        {
            get
            {
                return GetManager<ServiceManager>(ref this.privateServiceManager);
            }
        }
        private ServiceManager privateServiceManager;

        internal ContractManager _contractManager
        {
            get
            {
                return GetManager<ContractManager>(ref this.privateContractManager);
            }
        }
        private ContractManager privateContractManager;

        internal SystemManager _systemManager
        {
            get
            {
                return GetManager<SystemManager>(ref this.privateSystemManager);
            }
        }
        private SystemManager privateSystemManager;

        internal MessageTypeManager _messageTypeManager
        {
            get
            {
                return GetManager<MessageTypeManager>(ref this.privateMessageTypeManager);
            }
        }
        private MessageTypeManager privateMessageTypeManager;

        internal EndPointManager _endPointManager
        {
            get
            {
                return GetManager<EndPointManager>(ref this.privateEndPointManager);
            }
        }
        private EndPointManager privateEndPointManager;

        internal CustomFieldManager _customFieldManager
        {
            get
            {
                return GetManager<CustomFieldManager>(ref this.privateCustomFieldManager);
            }
        }
        private CustomFieldManager privateCustomFieldManager;

        internal CustomMetaDataManager _customMetaDataManager
        {
            get
            {
                return GetManager<CustomMetaDataManager>(ref this.privateCustomMetaDataManager);
            }
        }
        private CustomMetaDataManager privateCustomMetaDataManager;

        /// <summary>
        /// Builds the manager through reflection with the connection string and domain user as
        /// constructor arguments. T therefore needs a public constructor taking two strings in that
        /// order, and a type without one fails on first access rather than at compile time. Writing
        /// through the ref parameter stores the new instance in the caller's backing field, so each
        /// manager is constructed once per helper.
        /// </summary>
        private T GetManager<T>(ref T privateManager)
        {
            if (privateManager == null)
            {
                var instance = Activator.CreateInstance(typeof(T), this._connectionString, this._domainUser);
                privateManager = (T)instance;
            }
            return privateManager;
        }

        /// <summary>
        /// Cached for five minutes under its own key. Its factory reads a second five-minute entry
        /// for the system parameter. Example: the inner entry is filled at minute 0 and the outer
        /// one at minute 4.9 from that inner value; the outer one then lives until minute 9.9. A
        /// changed parameter can therefore take close to ten minutes to show.
        /// </summary>
        public bool AllowRepositoryBinding
        {
            get
            {
                return this._cache.GetOrAdd(
                    key: "RepositoryBinding_AllowRepositoryBinding",
                    addItemFactory: () => RepositoryBinding_AllowRepositoryBinding(),
                    expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
            }
        }

        /// <summary>
        /// Each BindingOperations property caches the deserialized AutomappingOperation for five
        /// minutes. The Create and Update flags it returns gate every creation and update of that
        /// kind of entity in the code below.
        /// </summary>
        private AutomappingOperation BindingOperationsOnIntegrations
        {
            get
            {
                return this._cache.GetOrAdd(
                    key: "RepositoryBinding_BindingOperationsOnIntegrations",
                    addItemFactory: () => GetAutomappingOperations(
                        key: RepositoryParameterKeys.AutomappingOperationsOnIntegrations),
                    expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
            }
        }

        /// <summary>
        /// Gates creating services (both directly and for a contract's service) and updating
        /// existing services.
        /// </summary>
        private AutomappingOperation BindingOperationsOnServices
        {
            get
            {
                return this._cache.GetOrAdd(
                key: "RepositoryBinding_BindingOperationsOnServices",
                addItemFactory: () => GetAutomappingOperations(
                    key: RepositoryParameterKeys.AutomappingOperationsOnServices),
                expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
            }
        }

        /// <summary>
        /// Gates only system creation in CreateSystemIfNotExists. Systems are never updated here.
        /// </summary>
        private AutomappingOperation BindingOperationsOnSystems
        {
            get
            {
                return this._cache.GetOrAdd(
                    key: "RepositoryBinding_BindingOperationsOnSystems",
                    addItemFactory: () => GetAutomappingOperations(
                        key: RepositoryParameterKeys.AutomappingOperationsOnSystems),
                    expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
            }
        }

        /// <summary>
        /// Read by the contract branch of RepositoryBinding, which also checks it for null before
        /// using its flags.
        /// </summary>
        private AutomappingOperation BindingOperationsOnContracts
        {
            get
            {
                return this._cache.GetOrAdd(
                    key: "RepositoryBinding_BindingOperationsOnContracts",
                    addItemFactory: () => GetAutomappingOperations(
                        key: RepositoryParameterKeys.AutomappingOperationsOnContracts),
                    expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
            }
        }

        /// <summary>
        /// result stays false when bool.TryParse rejects the value, so anything other than a true
        /// or false text disables binding. Examples are "1", "yes" or an empty string.
        /// </summary>
        private bool RepositoryBinding_AllowRepositoryBinding()
        {
            bool.TryParse(this._cache.GetOrAdd(
                    key: "AllowRepositoryAutomapping",
                    addItemFactory: () => this.SystemParameterManager.GetByKey(
                        key: SystemParameterKeys.AllowRepositoryAutomapping).Value,
                    expires: DateTimeOffset.Now.AddMinutes(minutes: 5)),
                out bool result);

            return result;
        }

        /// <summary>
        /// Reads the repository parameter named by key and deserializes its JSON value into Create
        /// and Update flags. A missing parameter, or JSON that fails to deserialize, yields both
        /// flags false, so that kind of entity is neither created nor updated.
        /// </summary>
        private AutomappingOperation GetAutomappingOperations(string key)
        {
            // The raw parameter is cached under the parameter key itself with no expiry argument,
            // so its lifetime is the cache's default. The parsed result above it is cached
            // separately for five minutes.
            var automapping = this._cache.GetOrAdd(
                key: key,
                addItemFactory: () => this._repositoryParameterManager.GetByKey(
                    key: key));
            if (automapping != null)
            {
                try
                {
                    return JsonConvert.DeserializeObject<AutomappingOperation>(automapping.Value);
                }
                catch (Exception ex)
                {
                    // A deserialization failure is logged as Fatal and then falls through to the
                    // all-false default instead of propagating.
                    log.Fatal(
                        message: "Could not load BindingOperation for " + key,
                        exception: ex);
                }
            }

            // If no settings exists or an error occurred with deserializing, set Create/Update to false
            return new AutomappingOperation()
            {
                Create = false,
                Update = false
            };
        }

        /// <summary>
        /// Parses the binding, skips it if an identical one was applied within ten minutes, and
        /// resolves the service or contract by name. It then resolves or creates the integration
        /// and either creates the missing entity or updates the existing one, depending on the
        /// automapping flags. A Service in the binding takes precedence, so a binding carrying both
        /// ignores its Contract. Any exception is caught, logged and saved as a failed audit entry,
        /// and the replay marker is then not set, so the next identical event tries again.
        /// </summary>
        internal void RepositoryBinding(LogAuditHelper logAuditHelper, IDictionary<string, object> contextProperties, ref EventToProcess messageToProcess, int messageTypeId)
        {
            RepositoryBinding.RepositoryBinding repositoryBinding;

            try
            {
                // Get the Repository Binding
                if (!this.RepositoryBindingTryParse(contextProperties, out repositoryBinding, messageToProcess, logAuditHelper))
                {
                    return;
                }

                // Check if already replied with the same settings so we don't update the repository additional times
                if (this._cache.Get<bool?>(string.Format("RepositoryBinding_Cache_{0}", repositoryBinding.ToJson().GetHashCode())) == true)
                {
                    return;
                }

                Service serviceDb = null;
                Contract contractDb = null;

                if (repositoryBinding.Service != null)
                {
                    // A service lookup by name is cached for one minute under "Service_" plus the
                    // name. The relation and contract-service helpers below share this key.
                    serviceDb = this._cache.GetOrAdd(
                        key: "Service_" + repositoryBinding.Service.Name,
                        addItemFactory: () => this._serviceManager.GetByName(
                            ourSystemName: repositoryBinding.Service.Name),
                        expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
                }
                else if (repositoryBinding.Contract != null)
                {
                    contractDb = this._cache.GetOrAdd(
                        key: "Contract_" + repositoryBinding.Contract.Name,
                        addItemFactory: () => this._contractManager.GetByName(
                            name: repositoryBinding.Contract.Name),
                        expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
                }

                // Resolved for both branches. The list holds the integration when there is one and
                // is empty otherwise. This same list instance is handed to every service created
                // during this call.
                var integrationDb = this.GetOrCreateIntegration(logAuditHelper, repositoryBinding);
                var integrations = new List<Integration>();
                if (integrationDb != null)
                {
                    integrations.Add(item: integrationDb);
                }

                if (repositoryBinding.Service != null)
                {
                    var updated = false;
                    // A missing service is created only when the Create flag is set. When the flag
                    // is off, nothing is saved, yet the replay marker is still set at the end. A
                    // binding service without a Direction makes Direction.Value below throw, and
                    // the outer catch handles it.
                    if (serviceDb == null && this.BindingOperationsOnServices.Create)
                    {
                        // This is null when the binding service names no system, or when the
                        // system is missing and system creation is off.
                        var systemDb = CreateSystemIfNotExists(repositoryBinding.Service.System, logAuditHelper.CorrelationId);

                        // Passing a null list makes CreateOrUpdateTransportContract start a new
                        // list holding one transport contract. That contract carries this event's
                        // message type and endpoint.
                        serviceDb = new Service()
                        {
                            Name = repositoryBinding.Service.Name,
                            Description = "Auto created from event logging, change the name may result in a new Service",
                            WebSite = "",
                            Direction = (Direction)repositoryBinding.Service.Direction.Value,
                            System = systemDb,
                            TransportContracts = this.CreateOrUpdateTransportContract(
                                messageToProcess, messageTypeId, repositoryBinding, transportContracts: null, updated: ref updated),
                            Integrations = integrations,
                            Contracts = null
                        };
                        // The relation lists start empty so that the relation helpers can add to
                        // them. The create path saves whether or not those helpers report a
                        // change.
                        serviceDb.ServiceRelationsInbound = new List<Service>();
                        serviceDb.ServiceRelationsOutbound = new List<Service>();

                        // External relations are handled before internal ones. The updated flag is
                        // threaded through both helpers and comes back true if either one added a
                        // relation.
                        updated = this.SetExternalServiceRelations(logAuditHelper, repositoryBinding, serviceDb, integrations, updated);
                        updated = this.SetInternalServiceRelations(logAuditHelper, repositoryBinding, serviceDb, integrations, updated);

                        serviceDb = this._serviceManager.Save(
                            serviceDb,
                            correlationId: logAuditHelper.CorrelationId);
                    }
                    else if (serviceDb != null && this.BindingOperationsOnServices.Update)
                    {
                        // The integrations are reloaded by service id from the integration manager
                        // rather than taken from the cached service. integrationDb is appended
                        // when its id is missing, and ServiceId must have a value here.
                        serviceDb.Integrations = this.AddIntegrationIfNotFound(
                            integrations: this._integrationManager.GetAllByServiceId(
                                serviceId: serviceDb.ServiceId.Value).ToList(),
                            integration: integrationDb,
                            updated: ref updated);

                        // Adds the message type and endpoint to the transport contract that
                        // matches the binding name, or appends a new contract. Either case sets
                        // updated when something was added.
                        serviceDb.TransportContracts = this.CreateOrUpdateTransportContract(
                            messageToProcess, messageTypeId, repositoryBinding, transportContracts: serviceDb.TransportContracts, updated: ref updated);

                        // Both relation lists are reloaded from the service manager before the
                        // helpers check them for duplicates. This way, relations saved earlier are
                        // recognized and not added again.
                        serviceDb.ServiceRelationsInbound = this._serviceManager.GetAllServiceRelations(
                            service: serviceDb,
                            asSource: serviceDb.IsInboundWithinSystem);
                        serviceDb.ServiceRelationsOutbound = this._serviceManager.GetAllServiceRelations(
                            service: serviceDb,
                            asSource: serviceDb.IsOutboundWithinSystem);

                        updated = this.SetExternalServiceRelations(logAuditHelper, repositoryBinding, serviceDb, integrations, updated);
                        updated = this.SetInternalServiceRelations(logAuditHelper, repositoryBinding, serviceDb, integrations, updated);

                        // The update path saves only when an integration, transport contract
                        // detail or relation was added. Custom fields, metadata and contracts are
                        // loaded onto the service first, so the object passed to Save carries
                        // them.
                        if (updated)
                        {
                            SetCustomFieldsAndCustomMetaDatas(serviceDb);

                            serviceDb = this._serviceManager.Save(
                                serviceDb,
                                correlationId: logAuditHelper.CorrelationId);
                        }
                    }
                }
                else if (repositoryBinding.Contract != null && this.BindingOperationsOnContracts != null)
                {
                    // For a new contract, its service is resolved or created first, then its
                    // system. The contract is saved with a single new transport contract. This
                    // path saves without consulting an updated flag.
                    if (contractDb == null && this.BindingOperationsOnContracts.Create)
                    {
                        serviceDb = CreateServiceIfNotExists(
                            bindService: repositoryBinding.Contract.Service,
                            integrations: integrations,
                            correlationId: logAuditHelper.CorrelationId);

                        var systemDb = CreateSystemIfNotExists(repositoryBinding.Contract.System, logAuditHelper.CorrelationId);

                        contractDb = this._contractManager.Save(
                            new Contract()
                            {
                                Name = repositoryBinding.Contract.Name,
                                Description = "Auto created from event logging, change the name may result in a new Contract",
                                WebSite = "",
                                System = systemDb,
                                TransportContract = CreateTransportContract(repositoryBinding, messageToProcess, messageTypeId),
                                Integrations = integrations,
                                Service = serviceDb
                            },
                            correlationId: logAuditHelper.CorrelationId);
                    }
                    else if (contractDb != null && this.BindingOperationsOnContracts.Update)
                    {
                        var updated = false;
                        // Expects contractDb.Integrations to be non-null, because
                        // AddIntegrationIfNotFound calls Any on it.
                        contractDb.Integrations = AddIntegrationIfNotFound(contractDb.Integrations, integrationDb, updated: ref updated);
                        // The contract's single transport contract, if any, is wrapped in a list to
                        // reuse the list helper; its last item is the one it matched and updated, or
                        // the one it appended when the name differs or the contract has none.
                        contractDb.TransportContract = this.CreateOrUpdateTransportContract(
                            messageToProcess, messageTypeId, repositoryBinding,
                            transportContracts: contractDb.TransportContract == null ? null : new List<TransportContract>() { contractDb.TransportContract },
                            updated: ref updated).Last();
                        // Assigning the resolved service does not set updated. A service change
                        // alone therefore reaches the repository only when another step in this
                        // branch also changed the contract.
                        serviceDb = CreateServiceIfNotExists(
                            bindService: repositoryBinding.Contract.Service,
                            integrations: integrations,
                            correlationId: logAuditHelper.CorrelationId);
                        if (serviceDb != null)
                        {
                            contractDb.Service = serviceDb;
                        }

                        if (updated)
                        {
                            // The contract overload loads custom fields and metadata straight from
                            // the managers, without caching, just before the save.
                            SetCustomFieldsAndCustomMetaDatas(contractDb);

                            contractDb = this._contractManager.Save(
                                contractDb,
                                correlationId: logAuditHelper.CorrelationId);
                        }
                    }
                }

                // Set only after every step above completed without an exception. It expires after
                // ten minutes, after which an identical binding is applied again.
                this._cache.Add(
                    key: "RepositoryBinding_Cache_" + repositoryBinding.ToJson().GetHashCode(),
                    item: true,
                    expires: DateTimeOffset.Now.AddMinutes(10));
            }
            catch (Exception ex)
            {
                // EventId is read null-safely, so the message can still be built when the event
                // itself is null.
                var msg = string.Format("There is a problem to apply the Repository Binding for message with EventId: '{0}'", messageToProcess?.EventId);
                log.Error(msg, ex);
                AuditManager.Save(logAuditHelper.CreateLog($"{msg}, Error: '{ex.Message}'", LogAuditStatus.Failed, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// For each internal relation name, looks up the related service or creates it in the same
        /// system as service, then links it inside that system. Example: service has
        /// IsInboundWithinSystem true and relation "B" is not yet in its inbound list. If
        /// CanConnectTo accepts service as source and B as target, B is added, updated becomes
        /// true, and continue skips the outbound check. When the inbound flag is false or null, the
        /// outbound flag decides instead. The result is updated with any change OR-ed in.
        /// </summary>
        private bool SetInternalServiceRelations(LogAuditHelper logAuditHelper, RepositoryBinding.RepositoryBinding repositoryBinding, Service service, List<Integration> integrations, bool updated)
        {
            if (repositoryBinding.Service.InternalServiceRelations != null)
            {
                foreach (var internalServiceRelation in repositoryBinding.Service.InternalServiceRelations)
                {
                    var relatedService = this._cache.GetOrAdd(
                        key: "Service_" + internalServiceRelation.Name,
                        addItemFactory: () => this._serviceManager.GetByName(
                            ourSystemName: internalServiceRelation.Name),
                        expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
                    if (relatedService == null)
                    {
                        // Removing the key first makes the following GetOrAdd run its Save factory
                        // instead of returning whatever the key held from the lookup just above.
                        this._cache.Remove(key: "Service_" + internalServiceRelation.Name);

                        // The context parser always gives internal relations a direction, with
                        // Error as the fallback. A JSON binding without one makes Value throw, and
                        // the outer catch handles it.
                        var direction = (Direction)internalServiceRelation.Direction.Value;
                        relatedService = this._cache
                            .GetOrAdd(
                                key: "Service_" + internalServiceRelation.Name,
                                addItemFactory: () => this._serviceManager.Save(
                                        new Service()
                                        {
                                            Name = internalServiceRelation.Name,
                                            Description = "Auto created from event logging, change the name may result in a new Service",
                                            System = service.System,
                                            Integrations = integrations,
                                            Direction = direction
                                        },
                                        correlationId: logAuditHelper.CorrelationId),
                                expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
                    }

                    if (service.IsInboundWithinSystem.HasValue)
                    {
                        if (service.IsInboundWithinSystem.Value)
                        {
                            // SingleOrDefault throws if the list already holds the same id twice.
                            // A match means the relation exists, so only relations that are both
                            // absent and allowed are added.
                            if (service.ServiceRelationsInbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && this.CanConnectTo(logAuditHelper, service, relatedService, true))
                            {
                                service.ServiceRelationsInbound.Add(relatedService);
                                updated = true;
                            }
                            continue;
                        }
                    }

                    if (service.IsOutboundWithinSystem.HasValue)
                    {
                        if (service.IsOutboundWithinSystem.Value)
                        {
                            if (service.ServiceRelationsOutbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && this.CanConnectTo(logAuditHelper, service, relatedService, true))
                            {
                                service.ServiceRelationsOutbound.Add(relatedService);
                                updated = true;
                            }
                        }
                    }
                }
            }

            return updated;
        }

        /// <summary>
        /// Mirrors the internal case for services in other systems. Relations are added only when
        /// the inbound or outbound flag is false. CanConnectTo is called with the related service
        /// as source and withinSystem false, so a refusal produces the cross-system message.
        /// </summary>
        private bool SetExternalServiceRelations(LogAuditHelper logAuditHelper, RepositoryBinding.RepositoryBinding repositoryBinding, Service service, List<Integration> integrations, bool updated)
        {
            if (repositoryBinding.Service.ExternalServiceRelations != null)
            {
                foreach (var externalServiceRelation in repositoryBinding.Service.ExternalServiceRelations)
                {
                    // This uses the same "Service_" key as the other lookups but with a
                    // five-minute expiry. The call that fills the key first decides how long it
                    // lives.
                    var relatedService = this._cache.GetOrAdd(
                        key: "Service_" + externalServiceRelation.Name,
                        addItemFactory: () => this._serviceManager.GetByName(
                            ourSystemName: externalServiceRelation.Name),
                        expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
                    // The cached miss is dropped once the external service is created, so the next
                    // event finds the saved service instead of saving the same name again.
                    if (relatedService == null)
                    {
                        this._cache.Remove(key: "Service_" + externalServiceRelation.Name);
                        var systemDb = CreateSystemIfNotExists(externalServiceRelation.System, logAuditHelper.CorrelationId);
                        // The new external service gets the mirror of the bound service's
                        // direction, for example Received when the bound service Sent. Any
                        // direction other than the four mapped ones throws, and the outer catch
                        // handles it.
                        var direction = OppositeDirection(repositoryBinding);

                        // The created service is saved directly rather than through the cache. The
                        // new id still serves the duplicate check and the link below.
                        relatedService = this._serviceManager.Save(
                            new Service()
                            {
                                Name = externalServiceRelation.Name,
                                Description = "Auto created from event logging, change the name may result in a new Service",
                                System = systemDb,
                                Integrations = integrations,
                                Direction = direction
                            },
                            correlationId: logAuditHelper.CorrelationId);
                    }

                    if (service.IsInboundWithinSystem.HasValue)
                    {
                        if (!service.IsInboundWithinSystem.Value)
                        {
                            if (service.ServiceRelationsInbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && this.CanConnectTo(logAuditHelper, relatedService, service, false))
                            {
                                service.ServiceRelationsInbound.Add(relatedService);
                                updated = true;
                            }
                            continue;
                        }
                    }

                    if (service.IsOutboundWithinSystem.HasValue)
                    {
                        if (!service.IsOutboundWithinSystem.Value)
                        {
                            if (service.ServiceRelationsOutbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && this.CanConnectTo(logAuditHelper, relatedService, service, false))
                            {
                                service.ServiceRelationsOutbound.Add(relatedService);
                                updated = true;
                            }
                        }
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// Asks the source service whether it may connect to the target. On refusal, it logs an
        /// error and saves a Warning audit entry, then returns false so that the caller skips the
        /// relation. For relations within a system, the message also reports both systems when
        /// their ids differ, because a mismatched system is one reason for refusal.
        /// </summary>
        private bool CanConnectTo(LogAuditHelper logAuditHelper, Service source, Service target, bool withinSystem)
        {
            if (!source.CanConnectTo(target))
            {
                if (!withinSystem)
                {
                    var msg = $"Service relation can not be setup in this way. Should have direction (Send -> Receive || Two Way Send -> Two Way Receive). Source Service {source.Name} has direction {source.Direction} and target Service {target.Name} has direction {target.Direction}";
                    log.Error(logAuditHelper.ToString(msg));
                    AuditManager.Save(logAuditHelper.CreateLog(msg, LogAuditStatus.Failed, LogAuditLevel.Warning));
                }
                else
                {
                    // Systems are compared with System_Id_Comparer, so two system objects with the
                    // same id count as the same system.
                    var msg = (!new System_Id_Comparer().Equals(source.System, target.System))
                        ? $"Service relation can not be setup in this way. Services should have the same System and directions (Receive or Two Way Receive -> Send or Two Way Send). Source Service {(source.Name)} has System {(GetSystemNameSafe(source.System))} and direction {(source.Direction)} and target Service {(target.Name)} has System {(GetSystemNameSafe(target.System))} and direction {(target.Direction)}"
                        : $"Service relation can not be setup in this way. Should have direction (Receive or Two Way Receive -> Send or Two Way Send). Source Service {source.Name} has direction {source.Direction} and target Service {target.Name} has direction {target.Direction}";
                    log.Error(logAuditHelper.ToString(msg));
                    AuditManager.Save(logAuditHelper.CreateLog(msg, LogAuditStatus.Failed, LogAuditLevel.Warning));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a fixed placeholder for a null system, so the refusal message can always be
        /// formatted.
        /// </summary>
        private static string GetSystemNameSafe(System system)
        {
            if (system == null)
            {
                return "[NULL]";
            }
            return system.Name;
        }

        /// <summary>
        /// Appends the integration only when no entry matches it by id, setting updated. A null
        /// integration, when none was resolved, leaves the list as it is.
        /// </summary>
        private List<Integration> AddIntegrationIfNotFound(List<Integration> integrations, Integration integration, ref bool updated)
        {
            var comparer = new Integration_Id_Comparer();
            if (integration != null && !integrations.Any(i => comparer.Equals(i, integration)))
            {
                integrations.Add(integration);
                updated = true;
            }
            return integrations;
        }

        /// <summary>
        /// Finds the first transport contract whose name matches the binding name, using "Auto
        /// Created" when the binding has no name. It adds this event's message type id and endpoint
        /// id when they are absent, or appends a new contract when no name matches. Example: the
        /// list holds contract A with message type 3 and endpoint 7, and the event brings type 5 at
        /// endpoint 7. Type 5 is added, the endpoint is left unchanged, and updated becomes true.
        /// The matched contract's MessageTypes and EndPoints must be non-null.
        /// </summary>
        private List<TransportContract> CreateOrUpdateTransportContract(EventToProcess messageToProcess, int messageTypeId, RepositoryBinding.RepositoryBinding repositoryBinding, List<TransportContract> transportContracts, ref bool updated)
        {
            if (transportContracts == null)
            {
                transportContracts = new List<TransportContract>();
            }

            // The default name equals the one CreateTransportContract gives, so an unnamed binding
            // finds the contract that an earlier unnamed binding created.
            var transportContractDb = transportContracts.FirstOrDefault(tc => Strings.Compare(tc.Name, repositoryBinding.Name ?? "Auto Created"));
            if (transportContractDb != null)
            {
                if (transportContractDb.MessageTypes.SingleOrDefault(mt => mt.MessageTypeId == messageTypeId) == null)
                {
                    transportContractDb.MessageTypes.Add(
                        new MessageType()
                        {
                            MessageTypeId = messageTypeId
                        });
                    updated = true;
                }

                if (transportContractDb.EndPoints.SingleOrDefault(ep => ep.EndPointId == messageToProcess.EndPointId) == null)
                {
                    transportContractDb.EndPoints.Add(
                        new EndPoint()
                        {
                            EndPointId = messageToProcess.EndPointId
                        });
                    updated = true;
                }
            }
            else
            {
                transportContracts.Add(
                    CreateTransportContract(repositoryBinding, messageToProcess, messageTypeId));
                updated = true;
            }
            return transportContracts;
        }

        /// <summary>
        /// Takes the integration from the binding's Service, or else from its Contract. It returns
        /// the stored integration, or a new one when it is missing and creation is allowed. When
        /// the binding names no integration, it returns null without touching the repository.
        /// </summary>
        private Integration GetOrCreateIntegration(LogAuditHelper logAuditHelper, RepositoryBinding.RepositoryBinding repositoryBinding)
        {
            var bindIntegration = this.GetBindIntegration(repositoryBinding);

            if (bindIntegration != null)
            {
                var integrationDb = this._cache.GetOrAdd(
                        key: "Integration_" + bindIntegration.Name,
                        addItemFactory: () => this._integrationManager.GetByName(
                            name: bindIntegration.Name),
                        expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
                // The cached entry is dropped in every case, so the next event reads it from the
                // repository again, a created integration included; a missing integration that
                // may not be created stays null.
                if (integrationDb == null && this.BindingOperationsOnIntegrations.Create)
                {
                    // The new integration starts with empty service and contract lists. Its links
                    // come from the service or contract that lists it as an integration when that
                    // entity is saved.
                    integrationDb = this._integrationManager.Save(
                        new Integration()
                        {
                            Name = bindIntegration.Name,
                            Description = "Auto created from event logging, change the name may result in a new Integration",
                            WebSite = "",
                            Services = new List<Service>(),
                            Contracts = new List<Contract>()
                        },
                        correlationId: logAuditHelper.CorrelationId);
                    this._cache.Remove(key: "Integration_" + bindIntegration.Name);
                }
                else
                {
                    // Flush cache
                    this._cache.Remove(key: "Integration_" + bindIntegration.Name);
                }


                return integrationDb;
            }

            return null;
        }

        /// <summary>
        /// Maps the bound service's direction to the opposite side for an auto-created external
        /// partner: Sent to Received, Receive to Sent, TwoWaySend to TwoWayReceive, and
        /// TwoWayReceive to TwoWaySent.
        /// </summary>
        private static Direction OppositeDirection(RepositoryBinding.RepositoryBinding repositoryBinding)
        {
            Direction direction;
            if (repositoryBinding.Service.Direction == LogEventEndPointDirection.Sent)
            {
                direction = Direction.Received;
            }
            else if (repositoryBinding.Service.Direction == LogEventEndPointDirection.Receive)
            {
                direction = Direction.Sent;
            }
            else if (repositoryBinding.Service.Direction == LogEventEndPointDirection.TwoWaySend)
            {
                direction = Direction.TwoWayReceive;
            }
            else if (repositoryBinding.Service.Direction == LogEventEndPointDirection.TwoWayReceive)
            {
                direction = Direction.TwoWaySent;
            }
            else
            {
                // Every other direction value ends here, and the exception leaves the whole
                // binding to RepositoryBinding's catch.
                throw new Exception("Invalid direction i binding");
            }

            return direction;
        }

        /// <summary>
        /// Each of the three lists is cached for one minute under a key that includes the service
        /// id. Repeated updates to the same service within that minute reuse them. ServiceId must
        /// have a value, which holds on the update path where the service was read from the
        /// repository.
        /// </summary>
        private void SetCustomFieldsAndCustomMetaDatas(Service service)
        {
            service.CustomFields = this._cache.GetOrAdd(
                key: string.Format("CustomFields_Service_{0}", service.ServiceId.Value),
                addItemFactory: () => this._customFieldManager
                    .GetCustomFieldsByServiceId(serviceId: service.ServiceId.Value),
                expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
            service.CustomMetaDatas = this._cache.GetOrAdd(
                key: string.Format("CustomMetadatas_Service_{0}", service.ServiceId.Value),
                addItemFactory: () => this._customMetaDataManager
                    .GetCustomMetaDatasByServiceId(serviceId: service.ServiceId.Value),
                expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
            service.Contracts = this._cache.GetOrAdd(
                key: string.Format("Contracts_Service_{0}", service.ServiceId.Value),
                addItemFactory: () => this._contractManager
                    .GetLightByService(serviceId: service.ServiceId.Value),
                expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
        }

        /// <summary>
        /// Unlike the service overload, this one reads from the managers on every call. ContractId
        /// must have a value.
        /// </summary>
        private void SetCustomFieldsAndCustomMetaDatas(Contract contract)
        {
            contract.CustomFields = this._customFieldManager
                .GetCustomFieldsByContractId(contractId: contract.ContractId.Value);
            contract.CustomMetaDatas = this._customMetaDataManager
                .GetCustomMetaDatasByContractId(contractId: contract.ContractId.Value);
        }

        /// <summary>
        /// Service has priority over Contract, matching the branch order in RepositoryBinding. The
        /// result is null when the binding has neither.
        /// </summary>
        private BindIntegration GetBindIntegration(RepositoryBinding.RepositoryBinding repositoryBinding)
        {
            if (repositoryBinding.Service != null)
            {
                return repositoryBinding.Service.Integration;
            }
            else if (repositoryBinding.Contract != null)
            {
                return repositoryBinding.Contract.Integration;
            }

            return null;
        }

        /// <summary>
        /// Builds the binding either from the JSON under the RepositoryBinding context key or, when
        /// that key is blank, from individual name keys. It returns false, leaving the binding
        /// null, when neither a service name nor a contract name is present. A JSON failure also
        /// returns false but is written as a failed audit entry first.
        /// </summary>
        private bool RepositoryBindingTryParse(IDictionary<string, object> contextProperties, out RepositoryBinding.RepositoryBinding repositoryBinding, EventToProcess messageToProcess, LogAuditHelper logAuditHelper)
        {
            // Each call here passes the same constant as newKey and oldKey, so only that one key
            // is consulted.
            var contextRepositoryBinding = GetFromContext(
                    contextProperties: contextProperties,
                    newKey: DefaultContextProperties.RepositoryBinding,
                    oldKey: DefaultContextProperties.RepositoryBinding);

            if (contextRepositoryBinding == null)
            {
                // Done some fancy things to allow simplified message to be used in the context storage instead of loads of data
                var contextServiceName = GetFromContext(
                    contextProperties: contextProperties,
                    newKey: DefaultContextProperties.ServiceName,
                    oldKey: DefaultContextProperties.ServiceName);
                var contextContractName = GetFromContext(
                    contextProperties: contextProperties,
                    newKey: DefaultContextProperties.ContractName,
                    oldKey: DefaultContextProperties.ContractName);
                // An event with neither name carries no binding and is skipped without any audit
                // entry.
                if (string.IsNullOrWhiteSpace(contextServiceName) && string.IsNullOrWhiteSpace(contextContractName))
                {
                    repositoryBinding = null;
                    return false;
                }

                // One integration, read once, is attached to both the service and the contract
                // built below.
                var contextIntegration = GetBindIntegration(contextProperties);
                BindService service = null;

                if (!string.IsNullOrWhiteSpace(contextServiceName))
                {
                    // The flat keys can express at most one external and one internal relation. A
                    // list stays null when its name key is blank, and the relation helpers then
                    // skip it.
                    List<BindService_ExternalRelation> externalServiceRelations = null;
                    List<BindService_InternalRelation> internalServiceRelations = null;
                    var externalServiceRelationName = GetFromContext(
                        contextProperties: contextProperties,
                        newKey: DefaultContextProperties.ExternalServiceRelationName,
                        oldKey: DefaultContextProperties.ExternalServiceRelationName);
                    if (!string.IsNullOrWhiteSpace(externalServiceRelationName))
                    {
                        externalServiceRelations = new List<BindService_ExternalRelation>()
                        {
                            new BindService_ExternalRelation()
                            {
                                // The external relation's system comes from its own context key.
                                // CreateSystemIfNotExists later resolves or creates it for the
                                // external service.
                                Name = externalServiceRelationName,
                                System = GetBindSystem(
                                    contextProperties: contextProperties,
                                    contextSystemNameNew: DefaultContextProperties.ExternalServiceRelationSystemName,
                                    contextSystemNameOld: DefaultContextProperties.ExternalServiceRelationSystemName)
                            }
                        };
                    }
                    var internalServiceRelationName = GetFromContext(
                        contextProperties: contextProperties,
                        newKey: DefaultContextProperties.InternalServiceRelationName,
                        oldKey: DefaultContextProperties.InternalServiceRelationName);
                    if (!string.IsNullOrWhiteSpace(internalServiceRelationName))
                    {
                        internalServiceRelations = new List<BindService_InternalRelation>()
                        {
                            new BindService_InternalRelation()
                            {
                                // The endpoint fallback in GetServiceDirection is excluded for
                                // this key. A missing or unreadable value therefore becomes Error
                                // rather than the event endpoint's direction.
                                Name = internalServiceRelationName,
                                Direction = (LogEventEndPointDirection)this.GetServiceDirection(
                                    contextProperties: contextProperties,
                                    messageToProcess: messageToProcess,
                                    contextServiceDirectionNew: DefaultContextProperties.InternalServiceRelationDirection,
                                    contextServiceDirectionOld: DefaultContextProperties.InternalServiceRelationDirection)
                            }
                        };
                    }

                    // The service direction may fall back to the direction of the event's
                    // endpoint, as GetServiceDirection resolves it.
                    service = new BindService()
                    {
                        Name = contextServiceName,
                        Direction = (LogEventEndPointDirection)this.GetServiceDirection(
                            contextProperties: contextProperties,
                            messageToProcess: messageToProcess,
                            contextServiceDirectionNew: DefaultContextProperties.ServiceDirection,
                            contextServiceDirectionOld: DefaultContextProperties.ServiceDirection),
                        Integration = contextIntegration,
                        System = GetBindSystem(contextProperties, DefaultContextProperties.ServiceSystemName, DefaultContextProperties.ServiceSystemName),
                        ExternalServiceRelations = externalServiceRelations,
                        InternalServiceRelations = internalServiceRelations
                    };
                }

                BindContract contract = null;
                if (!string.IsNullOrWhiteSpace(contextContractName))
                {
                    // When both names are present, the service is folded into the contract and the
                    // top-level service is cleared, so RepositoryBinding takes the contract
                    // branch. Only Name, Direction and System carry over. The service's
                    // integration and relations are dropped.
                    BindService_Contract bindService = null;
                    if (service != null)
                    {
                        bindService = new BindService_Contract() { Name = service.Name, Direction = service.Direction, System = service.System };
                        service = null;
                    }

                    contract = new BindContract()
                    {
                        Name = contextContractName,
                        Integration = contextIntegration,
                        System = GetBindSystem(contextProperties, DefaultContextProperties.ContractSystemName, DefaultContextProperties.ContractSystemName),
                        Service = bindService
                    };
                }

                // No Name is set on a binding built from flat keys. Its transport contracts are
                // therefore matched and created under "Auto Created".
                repositoryBinding = new RepositoryBinding.RepositoryBinding()
                {
                    Service = service,
                    Contract = contract
                };
            }
            else
            {
                try
                {
                    // The binding is rejected when it deserializes to null, or when both its
                    // service and its contract lack a non-blank name. Because && binds tighter
                    // than ||, the condition reads as null OR (no service name AND no contract
                    // name).
                    repositoryBinding = JsonConvert.DeserializeObject<RepositoryBinding.RepositoryBinding>(value: contextRepositoryBinding);
                    if (repositoryBinding == null ||
                        (repositoryBinding.Service == null || string.IsNullOrWhiteSpace(value: repositoryBinding.Service.Name))
                        && (repositoryBinding.Contract == null || string.IsNullOrWhiteSpace(value: repositoryBinding.Contract.Name)))
                    {
                        repositoryBinding = null;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Malformed JSON is reported only as an audit entry, not to the log4net
                    // logger.
                    AuditManager.Save(logAuditHelper.CreateLog(
                        $"There is a problem with performing the Repository Binding to the Event '{messageToProcess?.EventId}. Please review the context data.', Error: '{ex.Message}'",
                        LogAuditStatus.Failed,
                        LogAuditLevel.Error));
                    repositoryBinding = null;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads newKey and falls back to oldKey only when the first value is blank. The second
        /// value is returned as is, even if it is blank too.
        /// </summary>
        private static string GetFromContext(IDictionary<string, object> contextProperties, string newKey, string oldKey)
        {
            var value = contextProperties.GetStringValueFromDictionary(key: newKey);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = contextProperties.GetStringValueFromDictionary(key: oldKey);
            }
            return value;
        }

        /// <summary>
        /// Returns null for a blank name. CreateSystemIfNotExists treats that as "no system" and
        /// returns null as well.
        /// </summary>
        private static BindSystem GetBindSystem(IDictionary<string, object> contextProperties, string contextSystemNameNew, string contextSystemNameOld)
        {
            BindSystem bindSystem = null;
            var contextSystemName = GetFromContext(contextProperties: contextProperties, newKey: contextSystemNameNew, oldKey: contextSystemNameOld);
            if (!string.IsNullOrWhiteSpace(contextSystemName))
            {
                bindSystem = new BindSystem() { Name = contextSystemName };
            }
            return bindSystem;
        }

        /// <summary>
        /// Returns null for a blank name, in which case GetOrCreateIntegration returns null and no
        /// integration is linked.
        /// </summary>
        private static BindIntegration GetBindIntegration(IDictionary<string, object> contextProperties)
        {
            BindIntegration bindIntegration = null;
            var contextIntegrationName = GetFromContext(contextProperties: contextProperties,
                newKey: DefaultContextProperties.IntegrationName,
                oldKey: DefaultContextProperties.IntegrationName);
            if (!string.IsNullOrWhiteSpace(contextIntegrationName))
            {
                bindIntegration = new BindIntegration()
                {
                    Name = contextIntegrationName
                };
            }
            return bindIntegration;
        }

        /// <summary>
        /// Resolves a direction from the context value in three steps. An integer equal to one of
        /// the six listed members is taken directly. Otherwise a name is parsed ignoring case, so
        /// "sent" gives Sent. Failing both, and only for keys other than the internal relation
        /// direction, the event endpoint's DirectionId is used. Any exception, such as a null
        /// EndPointId, is logged as a warning. Whatever is still unresolved becomes Error.
        /// </summary>
        private Direction GetServiceDirection(IDictionary<string, object> contextProperties, EventToProcess messageToProcess, string contextServiceDirectionNew, string contextServiceDirectionOld)
        {
            Direction? newDirection = null;
            try
            {
                var serviceDirection = GetFromContext(
                    contextProperties: contextProperties,
                    newKey: contextServiceDirectionNew,
                    oldKey: contextServiceDirectionOld);
                if (!string.IsNullOrWhiteSpace(serviceDirection))
                {
                    if (Int32.TryParse(serviceDirection, out int intNo))
                    {
                        if (intNo == (int)Direction.RouteFail)
                        {
                            newDirection = Direction.RouteFail;
                        }
                        else if (intNo == (int)Direction.Error)
                        {
                            newDirection = Direction.Error;
                        }
                        else if (intNo == (int)Direction.Sent)
                        {
                            newDirection = Direction.Sent;
                        }
                        else if (intNo == (int)Direction.Received)
                        {
                            newDirection = Direction.Received;
                        }
                        else if (intNo == (int)Direction.TwoWaySent)
                        {
                            newDirection = Direction.TwoWaySent;
                        }
                        else if (intNo == (int)Direction.TwoWayReceive)
                        {
                            newDirection = Direction.TwoWayReceive;
                        }
                    }

                    Direction parsedDirection;
                    if (!newDirection.HasValue && Enum.TryParse<Direction>(serviceDirection, true, out parsedDirection))
                    {
                        newDirection = parsedDirection;
                    }
                }

                if (!newDirection.HasValue
                    && contextServiceDirectionNew != DefaultContextProperties.InternalServiceRelationDirection
                    && contextServiceDirectionOld != DefaultContextProperties.InternalServiceRelationDirection)
                {
                    // The endpoint is cached for fifteen minutes by endpoint id. EndPointId.Value
                    // throws when the event has no endpoint, and the catch below then turns the
                    // result into Error.
                    var endPoint = this._cache.GetOrAdd(
                        key: string.Format("Endpoint_{0}", messageToProcess.EndPointId.Value),
                        addItemFactory: () => this._endPointManager
                            .GetById(id: messageToProcess.EndPointId.Value),
                        expires: DateTimeOffset.Now.AddMinutes(minutes: 15));
                    if (endPoint != null)
                    {
                        newDirection = endPoint.DirectionId;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to resolve the service direction, Error is used", ex);
            }

            // Error is the fallback. For a service direction it later makes OppositeDirection
            // throw if an external relation has to be created.
            return (newDirection ?? Direction.Error);
        }

        /// <summary>
        /// Resolves the service named inside a contract binding, creating it when it is missing and
        /// service creation is allowed. It returns null for a blank name, and also when the service
        /// is missing and creation is off. The created service shares the integrations list and
        /// gets the resolved system.
        /// </summary>
        private Service CreateServiceIfNotExists(BindService_Contract bindService, List<Integration> integrations, SequentialGuid correlationId)
        {
            if (bindService != null && !string.IsNullOrWhiteSpace(value: bindService.Name))
            {
                var serviceDb = this._cache.GetOrAdd(
                    key: "Service_" + bindService.Name,
                    addItemFactory: () => this._serviceManager.GetByName(
                        ourSystemName: bindService.Name),
                    expires: DateTimeOffset.Now.AddMinutes(minutes: 1));
                if (serviceDb == null && this.BindingOperationsOnServices.Create)
                {
                    var systemDb = CreateSystemIfNotExists(
                        bindSystem: bindService.System,
                        correlationId: correlationId);

                    // A contract's service without a direction is created as RouteFail.
                    Direction direction = Direction.RouteFail;
                    if (bindService.Direction.HasValue)
                    {
                        direction = (Direction)bindService.Direction.Value;
                    }

                    // Clearing the key lets the GetOrAdd below run Save and cache the saved
                    // service for five minutes. Later lookups by this name then return it without
                    // reading the repository.
                    this._cache.Remove(key: "Service_" + bindService.Name);
                    serviceDb = this._cache.GetOrAdd(
                        key: "Service_" + bindService.Name,
                        addItemFactory: () => this._serviceManager.Save(
                            new Service()
                            {
                                Name = bindService.Name,
                                Direction = direction,
                                Description = "Auto created from event logging, change the name may result in a new Service",
                                WebSite = "",
                                Integrations = integrations,
                                System = systemDb,
                            },
                            correlationId: correlationId),
                        expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
                }

                return serviceDb;
            }
            return null;
        }

        /// <summary>
        /// Resolves a system by name and creates it only when it is missing and system creation is
        /// allowed. The result is null for a blank or null binding system, and also for a missing
        /// system that may not be created. Callers then build their service or contract without a
        /// system.
        /// </summary>
        private System CreateSystemIfNotExists(BindSystem bindSystem, SequentialGuid correlationId)
        {
            if (bindSystem != null && !string.IsNullOrWhiteSpace(value: bindSystem.Name))
            {
                var systemDb = this._cache
                                .GetOrAdd(
                                    key: "System_" + bindSystem.Name,
                                    addItemFactory: () => this._systemManager.GetByName(
                                        ourSystemName: bindSystem.Name),
                                    expires: DateTimeOffset.Now.AddMinutes(minutes: 1));

                if (systemDb == null && this.BindingOperationsOnSystems.Create)
                {
                    // Removing the lookup entry first makes the GetOrAdd below run the Save
                    // factory. The saved system is then cached for five minutes under the same
                    // key.
                    this._cache.Remove(key: "System_" + bindSystem.Name);
                    systemDb = this._cache
                        .GetOrAdd(
                            key: "System_" + bindSystem.Name,
                            addItemFactory: () => this._systemManager.Save(
                                new System()
                                {
                                    Name = bindSystem.Name,
                                    Description = "Auto created from event logging, change the name may result in a new System",
                                    WebSite = "",
                                },
                                correlationId: correlationId),
                            expires: DateTimeOffset.Now.AddMinutes(minutes: 5));
                }

                return systemDb;
            }
            return null;
        }

        /// <summary>
        /// A new transport contract holds exactly this event's message type and endpoint. Its name
        /// falls back to the same "Auto Created" text that CreateOrUpdateTransportContract uses for
        /// matching.
        /// </summary>
        private static TransportContract CreateTransportContract(RepositoryBinding.RepositoryBinding repositoryBinding, EventToProcess messageToProcess, int messageTypeId)
        {
            return new TransportContract()
            {
                Name = repositoryBinding.Name ?? "Auto Created",
                MessageTypes = new List<MessageType>() { new MessageType() { MessageTypeId = messageTypeId } },
                EndPoints = new List<EndPoint>() { new EndPoint() { EndPointId = messageToProcess.EndPointId } }
            };
        }
    }
}
