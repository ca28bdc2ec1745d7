#pragma warning disable 1591

namespace ActivationService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActivationState", Namespace="http://schemas.datacontract.org/2004/07/CaldaNixLicencing")]
    internal enum ActivationState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoSuchKey = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExpiredKey = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DisabledKey = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LimitReached = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KeyIsGift = 1000,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ActivationService.IService")]
    internal interface IService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/GetLicenceSummary", ReplyAction="http://tempuri.org/IService/GetLicenceSummaryResponse")]
        ActivationService.LicenceSummary GetLicenceSummary(System.Guid LicenceKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/GetLicenceSummaries", ReplyAction="http://tempuri.org/IService/GetLicenceSummariesResponse")]
        ActivationService.LicenceSummary[] GetLicenceSummaries(System.Guid[] LicenceKeys);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/PerformActivation", ReplyAction="http://tempuri.org/IService/PerformActivationResponse")]
        ActivationService.ActivationResult PerformActivation(string MachineHash, System.Guid LicenceKey, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/RefreshActivation", ReplyAction="http://tempuri.org/IService/RefreshActivationResponse")]
        ActivationService.ActivationResult RefreshActivation(string MachineHash, System.Guid ActivationID, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/UpdateActivation", ReplyAction="http://tempuri.org/IService/UpdateActivationResponse")]
        bool UpdateActivation(System.Guid ActivationID, string MachineHash, int Port);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    internal interface IServiceChannel : ActivationService.IService, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    internal partial class ServiceClient : System.ServiceModel.ClientBase<ActivationService.IService>, ActivationService.IService {
        
        public ServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public ActivationService.LicenceSummary GetLicenceSummary(System.Guid LicenceKey) {
            return base.Channel.GetLicenceSummary(LicenceKey);
        }
        
        public ActivationService.LicenceSummary[] GetLicenceSummaries(System.Guid[] LicenceKeys) {
            return base.Channel.GetLicenceSummaries(LicenceKeys);
        }
        
        public ActivationService.ActivationResult PerformActivation(string MachineHash, System.Guid LicenceKey, int Port) {
            return base.Channel.PerformActivation(MachineHash, LicenceKey, Port);
        }
        
        public ActivationService.ActivationResult RefreshActivation(string MachineHash, System.Guid ActivationID, int Port) {
            return base.Channel.RefreshActivation(MachineHash, ActivationID, Port);
        }
        
        public bool UpdateActivation(System.Guid ActivationID, string MachineHash, int Port) {
            return base.Channel.UpdateActivation(ActivationID, MachineHash, Port);
        }
    }
}

#pragma warning restore 1591
