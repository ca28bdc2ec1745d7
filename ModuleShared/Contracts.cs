/*
 * Validators for parameters and fields. Each pairs a Verify test with an Exception factory that
 * builds the matching argument exception from a parameter name. The three numeric validators act
 * only on boxed int values; null and every other type pass their test.
 */
using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NotNullAttribute : ContractValidatorAttribute
    {
        public override bool Verify(object Value) => Value != null;

        public override Exception Exception(string ParameterName) =>
            new ArgumentNullException(ParameterName);
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NotNullOrEmptyAttribute : ContractValidatorAttribute
    {
        public override bool Verify(object Value)
        {
            // Non-strings are checked through ToString, so a boxed 0 passes as "0", while null, or
            // an object whose ToString gives "" or null, fails.
            string Str = (Value as string) ?? Value?.ToString();
            return !string.IsNullOrEmpty(Str);
        }

        public override Exception Exception(string ParameterName) =>
            new ArgumentException("Value cannot be null or empty string.", ParameterName);
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NullOrNotEmptyAttribute : ContractValidatorAttribute
    {
        /// <summary>
        /// Null and non-string values always pass; only a string of length zero fails.
        /// </summary>
        public override bool Verify(object Value) => !(Value is string Str) || Str.Length > 0;

        public override Exception Exception(string ParameterName) =>
            new ArgumentException("Value must either be null, or a non-empty string", ParameterName);
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class RangeAttribute : ContractValidatorAttribute
    {
        public RangeAttribute(int Min, int Max)
        {
            this.Max = Max;
            this.Min = Min;
        }

        public int Max { get; private set; }
        public int Min { get; private set; }

        public override bool Verify(object Value)
        {
            // The cast yields a value only for a boxed int, so a boxed long such as 5L gives null
            // here and passes unchecked.
            var Int = Value as int?;
            if (!Int.HasValue)
                return true;

            // Both bounds are inclusive: with Range(1, 10), a value of 10 passes and 11 fails. If
            // Min exceeds Max, every int fails.
            return Int.Value >= Min && Int.Value <= Max;
        }

        public override Exception Exception(string ParameterName) => new ArgumentOutOfRangeException(ParameterName, $"Parameter value must be between {Min} and {Max} inclusive.");
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class MinValueAttribute : ContractValidatorAttribute
    {
        public MinValueAttribute(int Min) => this.Min = Min;

        public int Min { get; private set; }

        public override bool Verify(object Value)
        {
            var Int = Value as int?;
            if (!Int.HasValue)
                return true;

            // With MinValue(0), 0 passes and -1 fails.
            return Int.Value >= Min;
        }

        public override Exception Exception(string ParameterName) => new ArgumentOutOfRangeException(ParameterName, $"Parameter value must be greater than or equal to {Min}.");
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class MaxValueAttribute : ContractValidatorAttribute
    {
        public MaxValueAttribute(int Max) => this.Max = Max;

        public int Max { get; private set; }

        public override bool Verify(object Value)
        {
            var Int = Value as int?;
            if (!Int.HasValue)
                return true;

            // With MaxValue(100), 100 passes and 101 fails.
            return Int.Value <= Max;
        }

        public override Exception Exception(string ParameterName) => new ArgumentOutOfRangeException(ParameterName, $"Parameter value must be less than or equal to {Max}.");
    }
}
