/*
 * Value type pairing a URL string with a manual key string. Equality, hashing and both operators
 * compare the two strings ordinally, so two default instances with null fields count as equal.
 */
using System;

namespace SylaLor.Authentication
{
    public struct TwoFactorSetupInfo: IEquatable<TwoFactorSetupInfo>
    {
        public string Url { get; set; }
        public string ManualKey { get; set; }

        public override readonly bool Equals(object? obj) => obj is TwoFactorSetupInfo info && Equals(info);
        public readonly bool Equals(TwoFactorSetupInfo other) => Url == other.Url && ManualKey == other.ManualKey;
        public override readonly int GetHashCode() => HashCode.Combine(Url, ManualKey);

        /// <summary>
        /// Both operators route through Equals, so they always agree with it.
        /// </summary>
        public static bool operator ==(TwoFactorSetupInfo left, TwoFactorSetupInfo right) => left.Equals(right);
        public static bool operator !=(TwoFactorSetupInfo left, TwoFactorSetupInfo right) => !(left == right);
    }
}
