using System;
using System.IO;
using IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes;

namespace LoggingService.Tests.Plugin
{
    /// <summary>
    /// Finds the expression in the body and returns it in upper case.
    /// </summary>
    public class UpperCasePlugin : SearchFieldExpressionType
    {
        public override string Name => "Upper case";

        public override Guid PluginGUID => new Guid("7d5f2e1c-6a4b-4c39-9c55-2f0a8c7b1e11");

        public override string ExtractValueFromMessage(string expression, MemoryStream message)
            => new StreamReader(message).ReadToEnd().Contains(expression) ? expression.ToUpperInvariant() : null;
    }
}
