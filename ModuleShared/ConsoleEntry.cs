/*
 * One serializable console message, stamped in UTC, with Source and Type defaulting to "Console".
 */
using System;

namespace ModuleShared
{
    [Serializable]
    public class ConsoleEntry
    {
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string Source { get; set; } = "Console";
        public string SourceId { get; set; }
        public string Contents { get; set; }
        public string Type { get; set; } = "Console";

        public override string ToString()
        {
            // Timestamp and SourceId are left out, so defaults with Contents "hi" give "[Console]
            // [Console] hi".
            return $"[{Source}] [{Type}] {Contents}";
        }
    }
}
