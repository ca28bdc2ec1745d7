// Stand-in for the rest of the shared library that the logging service names: the API action
// models, the default context property keys and the namespaces its files import.
using System;
using System.Collections.Generic;

namespace IBSS.Libraries.Models.Generic.Mustache.Fields
{
    public enum FieldType { Text, Number, Hidden, Select }

    public class Field
    {
        public string Name { get; set; }
        public FieldType FieldType { get; set; }
        public string Description { get; set; }
    }
}

namespace IBSS.Libraries.Models.Generic.Mustache.Actions
{
    /// <summary>
    /// An action a service's API offers, with the fields its body takes.
    /// </summary>
    public class Action
    {
        public Guid ActionId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Method { get; set; }
        public List<Fields.Field> Fields { get; set; } = new List<Fields.Field>();
    }
}

namespace IBSS.Libraries.Models.Generic.Mustache.Configuration
{
    /// <summary>
    /// A service's configuration as its API shows it: named values.
    /// </summary>
    public class ConfigurationItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace IBSS.Libraries.Models.Generic.Mustache.Error
{
    public class ErrorMessage
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}

namespace IBSS.Libraries.Contracts.LogRestApi
{
    /// <summary>
    /// The keys of the context properties that carry the log API's own values.
    /// </summary>
    public static class DefaultContextProperties
    {
        private const string Ns = "http://schemas.gallerel/DefaultProperties/1.0#";
        public const string InterchangeID = Ns + "InterchangeID";
        public const string ApplicationInterchangeId = Ns + "ApplicationInterchangeId";
        public const string LogText = Ns + "LogText";
        public const string LogStatus = Ns + "LogStatus";
        public const string ProcessingServerName = Ns + "ProcessingServerName";
        public const string MessageTypeName = Ns + "MessageTypeName";
        public const string MessageTypeExtractFromBody = Ns + "MessageTypeExtractFromBody";
        public const string RepositoryBinding = Ns + "RepositoryBinding";
        public const string ServiceName = Ns + "ServiceName";
        public const string ServiceDirection = Ns + "ServiceDirection";
        public const string ServiceSystemName = Ns + "ServiceSystemName";
        public const string ContractName = Ns + "ContractName";
        public const string ContractSystemName = Ns + "ContractSystemName";
        public const string IntegrationName = Ns + "IntegrationName";
        public const string ExternalServiceRelationName = Ns + "ExternalServiceRelationName";
        public const string InternalServiceRelationName = Ns + "InternalServiceRelationName";
        public const string ExternalServiceRelationSystemName = Ns + "ExternalServiceRelationSystemName";
        public const string InternalServiceRelationDirection = Ns + "InternalServiceRelationDirection";
    }

    /// <summary>
    /// The keys older agents used for the same values.
    /// </summary>
    public static class DefaultContexProperties
    {
        private const string Ns = "IM.DefaultProperties/1.0#";
        public const string InterchangeID = Ns + "InterchangeID";
        public const string InterchangeIDFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#InterchangeID";
        public const string ApplicationInterchangeId = Ns + "ApplicationInterchangeId";
        public const string LogText = Ns + "LogText";
        public const string ProcessingServerName = Ns + "ProcessingServerName";
        public const string MessageTypeName = Ns + "MessageTypeName";
        public const string MessageTypeNameFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType";
        public const string MessageTypeExtractFromBody = Ns + "MessageTypeExtractFromBody";
    }
}

namespace IBSS.Libraries.Service.Interfaces
{
    /// <summary>
    /// What a controller needs of a work item.
    /// </summary>
    public interface IWorkItem
    {
        string WorkItemName { get; }
        void Start(bool runningFirst);
        void Stop();
    }
}

namespace IBSS.Libraries.Service.Constraints
{
    public static class WorkItemIntervals
    {
        /// <summary>
        /// The shortest interval, in milliseconds, a work item's timer runs at.
        /// </summary>
        public const double Minimum = 1;
    }
}

namespace IBSS.Libraries.Model.Generic
{
    public interface IIdentifiable
    {
        int? Id { get; }
    }
}

namespace IBSS.Libraries.DAL.Factory
{
    public static class DataContextFactory
    {
        public static T Create<T>(string connectionString, string user) where T : Base.DataContext => (T)Activator.CreateInstance(typeof(T), connectionString, user);
    }
}

namespace IBSS.Libraries.Contracts.RepositoryFramework.Config
{
    public interface IRepositoryItem
    {
        string Name { get; set; }
    }
}

namespace IBSS.Libraries.Service.WorkItems.Enums
{
    // The monitoring service's coordinator imports this namespace and uses none of its types.
    internal static class ImportedNamespace
    {
    }
}
