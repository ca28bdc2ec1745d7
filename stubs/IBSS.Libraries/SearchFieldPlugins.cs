// Stand-in for the shared library's search-field plugin contracts
// (IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes): what a plugin that extracts search
// field values from an event implements, and the base classes the service dispatches on.
using System;
using System.Collections.Generic;
using System.IO;
using IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;

namespace IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    public interface ISearchFieldExpressionTypeBase
    {
        string Name { get; }
        Guid PluginGUID { get; }
    }

    public interface ISearchFieldExpressionType : ISearchFieldExpressionTypeBase
    {
        string ExtractValueFromMessage(string expression, MemoryStream message);
    }

    public interface ISearchFieldMultipleValuesExpressionType : ISearchFieldExpressionTypeBase
    {
        List<string> ExtractValuesFromMessage(string expression, MemoryStream message);
    }

    public interface ISearchFieldContextBodyExpressionType : ISearchFieldExpressionTypeBase
    {
        HashSet<string> ExtractValuesFromEvent(string expression, IDictionary<string, object> context, MemoryStream message);
    }

    /// <summary>
    /// Extracts values for several search fields at once, keyed by search field id.
    /// </summary>
    public interface ISearchFieldContextBodyMultipleExpressionType : ISearchFieldExpressionTypeBase
    {
        Dictionary<int, HashSet<string>> ExtractValuesFromEvent(string expression, IDictionary<string, object> context, MemoryStream message);
    }
}

namespace IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes
{
    public abstract class SearchFieldExpressionType : ISearchFieldExpressionType
    {
        public abstract string Name { get; }
        public abstract Guid PluginGUID { get; }
        public abstract string ExtractValueFromMessage(string expression, MemoryStream message);
    }

    public abstract class SearchFieldMultipleValuesExpressionType : ISearchFieldMultipleValuesExpressionType
    {
        public abstract string Name { get; }
        public abstract Guid PluginGUID { get; }
        public abstract List<string> ExtractValuesFromMessage(string expression, MemoryStream message);
    }

    public abstract class SearchFieldContextBodyExpressionType : ISearchFieldContextBodyExpressionType
    {
        public abstract string Name { get; }
        public abstract Guid PluginGUID { get; }
        public abstract HashSet<string> ExtractValuesFromEvent(string expression, IDictionary<string, object> context, MemoryStream message);
    }

    /// <summary>
    /// A context/body plugin that resolves values from other systems; it is run as one.
    /// </summary>
    public abstract class SearchFieldContextBodyResolverExpressionType : ISearchFieldContextBodyExpressionType
    {
        public abstract string Name { get; }
        public abstract Guid PluginGUID { get; }
        public abstract HashSet<string> ExtractValuesFromEvent(string expression, IDictionary<string, object> context, MemoryStream message);
    }

    public abstract class SearchFieldContextBodyMultipleExpressionType : ISearchFieldContextBodyMultipleExpressionType
    {
        public abstract string Name { get; }
        public abstract Guid PluginGUID { get; }
        public abstract Dictionary<int, HashSet<string>> ExtractValuesFromEvent(string expression, IDictionary<string, object> context, MemoryStream message);
    }
}

namespace IBSS.Libraries.Plugins.Exceptions
{
    /// <summary>
    /// A plugin needs an assembly that cannot be loaded.
    /// </summary>
    [Serializable]
    public class PluginLoadReferenceException : Exception
    {
        public PluginLoadReferenceException(string message, Exception inner = null) : base(message, inner) { }
    }
}

namespace IBSS.Libraries.Common.Assemblies
{
    /// <summary>
    /// A plugin file, or a type in it, that could not be loaded.
    /// </summary>
    public class PluginLoadingError
    {
        public string Filename { get; set; }
        public string Instance { get; set; }
        public Exception Exception { get; set; }
    }
}
