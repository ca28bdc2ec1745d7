/*
 * Carries an optional timestamp range, text filters and sort settings for an audit search.
 */
using System;

namespace ModuleShared
{
    public class AuditSearchParams
    {
        public DateTime? StartTimestamp { get; set; }
        public DateTime? EndTimestamp { get; set; }
        public string User { get; set; }
        public string Source { get; set; }
        public string Category { get; set; }
        public string MessageContains { get; set; }
        public string SortField { get; set; }
        /// <summary>
        /// Starts as true, so new parameters ask for descending order.
        /// </summary>
        public bool SortDescending { get; set; } = true;
    }
}
