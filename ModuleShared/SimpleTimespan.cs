/*
 * Stores a duration as whole days, hours, minutes and seconds, converts to and from TimeSpan, and
 * round-trips through a colon-separated text form. ToString writes that form, TryParse and Parse
 * read it back, and ApproximateString gives a rounded wording for people to read.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    public sealed class SimpleTimespan : IEquatable<SimpleTimespan>
    {
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }

        /// <summary>
        /// Milliseconds are dropped, and a negative TimeSpan gives negative parts.
        /// </summary>
        public static SimpleTimespan FromTimespan(TimeSpan t)
        {
            return new SimpleTimespan
            {
                Days = t.Days,
                Hours = t.Hours,
                Minutes = t.Minutes,
                Seconds = t.Seconds,
            };
        }

        /// <summary>
        /// TimeSpan normalises out-of-range parts, so 0 days with 25 hours becomes 1 day and 1
        /// hour.
        /// </summary>
        public TimeSpan ToTimespan() => new TimeSpan(Days, Hours, Minutes, Seconds);

        public override bool Equals(object obj) => Equals(obj as SimpleTimespan);

        public bool Equals(SimpleTimespan other) => other != null && Days == other.Days && Hours == other.Hours && Minutes == other.Minutes && Seconds == other.Seconds;

        public override int GetHashCode() => HashCode.Combine(Days, Hours, Minutes, Seconds);

        /// <summary>
        /// Days are not padded and the other parts are padded to two digits, so 3 days, 4 hours, 5
        /// minutes and 6 seconds gives 3:04:05:06.
        /// </summary>
        public override string ToString() => $"{Days}:{Hours.ToString().PadLeft(2, '0')}:{Minutes.ToString().PadLeft(2, '0')}:{Seconds.ToString().PadLeft(2, '0')}";

        public string ApproximateString()
        {
            int weeks = Days / 7;
            int overFlowDays = Days % 7;
            // Only the largest one or two units are shown: 20 days gives "2 weeks, 6 days", 3 days
            // and 5 hours gives "3 days, 5 hours", and 3 hours 30 minutes gives "3 hours, 30
            // minutes".
            if (Days > 13)
                return $"{weeks} week{(weeks > 1 ? "s" : "")}, {overFlowDays} days";
            else if (Days >= 2)
                return $"{Days} days, {Hours} hour{(Hours > 1 ? "s" : "")}";
            else if (Hours >= 2)
                return $"{Hours} hours, {Minutes} minute{(Minutes > 1 ? "s" : "")}";
            else
                return $"{Minutes} minute{(Minutes > 1 ? "s" : "")}";
        }

        /// <summary>
        /// EqualityComparer handles null on either side before calling Equals, so two nulls are
        /// equal and null never equals a value.
        /// </summary>
        public static bool operator ==(SimpleTimespan left, SimpleTimespan right) => EqualityComparer<SimpleTimespan>.Default.Equals(left, right);
        public static bool operator !=(SimpleTimespan left, SimpleTimespan right) => !(left == right);

        public static bool TryParse(string s, out SimpleTimespan result)
        {
            result = null;

            // A null string throws here rather than returning false.
            string[] parts = s.Split(':'); // Simple string split without regex.

            if (parts.Length != 4)
                return false; // We're expecting exactly 4 parts based on our pattern.

            // The parts are not range-checked, so 0:99:0:0 parses with Hours set to 99.
            if (int.TryParse(parts[0], out int days) &&
                int.TryParse(parts[1], out int hours) &&
                int.TryParse(parts[2], out int minutes) &&
                int.TryParse(parts[3], out int seconds))
            {
                result = new SimpleTimespan
                {
                    Days = days,
                    Hours = hours,
                    Minutes = minutes,
                    Seconds = seconds
                };
                return true;
            }

            return false;
        }

        public static SimpleTimespan Parse(string s)
        {
            if (!TryParse(s, out SimpleTimespan result))
                throw new FormatException("The input string does not have the correct format.");

            return result;
        }

        public SimpleTimespan() { }
    }
}
