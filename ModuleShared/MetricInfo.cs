/*
 * Holds one metric reading for the metrics packet: a raw value against a maximum, display colours,
 * units and a short name. Percent is worked out on each read, and equality compares the values,
 * units and colours.
 */
using System;

namespace ModuleShared
{
    public sealed class MetricInfo : IEquatable<MetricInfo>
    {
        public int RawValue { get; set; } = 0;
        public int MaxValue { get; set; } = 0;
        /// <summary>
        /// Gives 0 unless 0 &lt; RawValue &lt;= MaxValue; RawValue 50 with MaxValue 200 gives 25,
        /// and the cast truncates, so 1 of 3 gives 33.
        /// </summary>
        public int Percent
        {
            get => (RawValue > 0 && MaxValue >= RawValue) ? (int)((float)RawValue / MaxValue * 100f) : 0;
        }

        public string Color { get; set; } = null;

        public string Color2 { get; set; } = null;

        public string Color3 { get; set; } = null;

        public string Units { get; set; } = "";

        public string ShortName { get; set; } = null;

        public override bool Equals(object obj)
        {
            MetricInfo other = obj as MetricInfo;
            return other != null && Equals(other);
        }

        /// <summary>
        /// ShortName is left out of both Equals and GetHashCode, so two metrics that differ only in
        /// ShortName count as equal.
        /// </summary>
        public bool Equals(MetricInfo other)
        {
            return RawValue == other.RawValue && MaxValue == other.MaxValue
                        && Units == other.Units && Color == other.Color && Color2 == other.Color2 && Color3 == other.Color3;
        }

        public override int GetHashCode()
        {
            var hashCode = -1043886837;
            hashCode = hashCode * -1521134295 + RawValue.GetHashCode();
            hashCode = hashCode * -1521134295 + MaxValue.GetHashCode();
            hashCode = hashCode * -1521134295 + (Units?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (Color?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (Color2?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (Color3?.GetHashCode() ?? 0);
            return hashCode;
        }
    }
}
