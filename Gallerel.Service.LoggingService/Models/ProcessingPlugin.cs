/*
 * Pairs a search field expression type with its plugin instance. Loaded is true only while Plugin
 * is not null.
 */
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;

namespace Gallerel.Service.LoggingService.Models
{
    public class ProcessingPlugin
    {
        public bool Loaded => Plugin != null;

        public SearchFieldExpressionType SearchFieldExpressionType { get; set; }

        public ISearchFieldExpressionTypeBase Plugin { get; set; }
    }
}
