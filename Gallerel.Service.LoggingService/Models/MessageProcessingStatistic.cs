/*
 * Holds counters for a batch of processed messages: items, failed items, search field values
 * found, and total size kept as a long.
 */
using IBSS.Libraries.Model.Config;

namespace Gallerel.Service.LoggingService.Models
{
    public class MessageProcessingStatistic
    {
        public int NumberOfItems { get; set; }
        public int NumberOfItemsFailed { get; set; }
        public int TotalNumberOfSearchFieldValues { get; set; }
        public long TotalSize { get; set; }
    }
}
