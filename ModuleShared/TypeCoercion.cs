using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;

// String->type coercion with a per-type delegate cache.
//
// Design:
//   - Single static entry point (CoerceOrNull) that classifies the target type once, builds a
//     delegate, and caches it in a ConcurrentDictionary keyed by Type.
//   - Subsequent calls for the same type are a dictionary probe plus a delegate call.
//
// Behaviour notes:
//   * Nullable<T> is unwrapped and recursed; null/whitespace yields null.
//   * Enums accept either the textual name (case-insensitive) or the numeric value.
//   * Guid yields Guid.Empty on null/whitespace.
//   * DateTime accepts the "/Date(...)/" literal, then a current-culture parse, then an invariant parse.

namespace ModuleShared;

/// <summary>
/// String->type coercion with cached per-type converters.
/// </summary>
public static class TypeCoercion
{
	private static readonly ConcurrentDictionary<Type, Func<string, object?>> _coercers = new();

	// Culture used for invariant parse paths.
	private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

	// Date parse style shared by the DateTime and DateTimeOffset paths.
	private static readonly DateTimeStyles DateStyles =
		DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
		DateTimeStyles.AllowInnerWhite  | DateTimeStyles.AssumeLocal;

	/// <summary>
	/// Coerce <paramref name="source"/> into <paramref name="intoType"/>. Returns <c>null</c> when the
	/// value cannot be parsed. Handles Nullable&lt;T&gt;, enums, Guid, DateTime/DateTimeOffset,
	/// TimeSpan, Version, Uri, IPAddress, generic types via JSON, and the numeric/char/string targets.
	/// </summary>
	public static object? CoerceOrNull(string source, Type intoType)
	{
		ArgumentNullException.ThrowIfNull(intoType);
		// The first call for a type builds its converter. Later calls only look it up in the
		// cache.
		Func<string, object?> fn = _coercers.GetOrAdd(intoType, BuildCoercer);
		return fn(source);
	}

	/// <summary>
	/// Throwing variant for non-optional call sites.
	/// </summary>
	public static object CoerceOrThrow(string source, Type intoType)
	{
		// Null from the converter means parse failure. Types whose blank fallback is non-null
		// (Guid, TimeSpan, Version, IPAddress) never throw on blank input.
		return CoerceOrNull(source, intoType)
		       ?? throw new ArgumentException($"'{source}' is not a valid {intoType}.");
	}

	// --- type-classifier factory --------------------------------------------

	/// <summary>
	/// Build a per-type coercion delegate. The result is cached by <see cref="_coercers"/>.
	/// </summary>
	private static Func<string, object?> BuildCoercer(Type intoType)
	{
		// Nullable<T>: unwrap to the inner type, reuse the existing coercer, and guard on empty.
		Type? underlying = Nullable.GetUnderlyingType(intoType);
		if (underlying != null)
		{
			// The inner type gets its own entry in the shared cache, so T and T? reuse one
			// converter. GetOrAdd may call BuildCoercer more than once under contention, which is
			// harmless because the delegates hold no state.
			Func<string, object?> inner = _coercers.GetOrAdd(underlying, BuildCoercer);
			return s => string.IsNullOrWhiteSpace(s) ? null : inner(s);
		}

		if (intoType == typeof(string)) return s => s;
		if (intoType == typeof(bool)) return s => TryParseBool(s, out bool v) ? v : null;

		// Guid (empty-GUID fallback on null/whitespace).
		if (intoType == typeof(Guid))
		{
			// Unlike the other fallbacks below, null or whitespace gives Guid.Empty instead of
			// null, so CoerceOrThrow never throws for a blank Guid.
			return s => string.IsNullOrWhiteSpace(s)
				? Guid.Empty
				: (Guid.TryParse(s, out Guid g) ? g : null);
		}

		// DateTime. Order: JS /Date(..)/ -> current culture -> invariant culture.
		if (intoType == typeof(DateTime))
		{
			return s =>
			{
				// The /Date(...)/ form is tried first because the culture parsers would reject it.
				// Its result is local time, while the culture parses assume local when no zone is
				// given.
				if (TryParseJsDateToLocal(s, out DateTime jsDt)) return jsDt;
				// The current culture comes before the invariant culture. For ambiguous text such
				// as "03/04/2024", the machine's culture decides the day and month order.
				if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateStyles, out DateTime a)) return a;
				if (DateTime.TryParse(s, Culture, DateStyles, out DateTime b)) return b;
				return null;
			};
		}

		if (intoType == typeof(DateTimeOffset))
		{
			return s =>
			{
				if (DateTimeOffset.TryParse(s, CultureInfo.CurrentCulture, DateStyles, out DateTimeOffset a)) return a;
				if (DateTimeOffset.TryParse(s, Culture, DateStyles, out DateTimeOffset b)) return b;
				return null;
			};
		}

		if (intoType == typeof(TimeSpan))
		{
			return s =>
			{
				if (string.IsNullOrWhiteSpace(s)) return TimeSpan.Zero;
				return TimeSpan.TryParse(s, Culture, out TimeSpan ts) ? ts : null;
			};
		}

		if (intoType == typeof(Version))
		{
			return s =>
			{
				// Blank input gives version 0.0.0.0. Because that has four components, it does not
				// compare equal to Version.Parse("0.0").
				if (string.IsNullOrWhiteSpace(s)) return Version.Parse("0.0.0.0");
				return Version.TryParse(s, out Version? v) ? v : null;
			};
		}

		if (intoType == typeof(Uri))
		{
			return s => string.IsNullOrWhiteSpace(s)
				? null
				: (Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out Uri? u) ? u : null);
		}

		if (intoType == typeof(IPAddress))
		{
			// Only null or "" gives IPAddress.Any. A whitespace-only string is passed on to
			// TryParse.
			return s => string.IsNullOrEmpty(s)
				? IPAddress.Any
				: (IPAddress.TryParse(s, out IPAddress? ip) ? ip : null);
		}

		// Enums: numeric value or name.
		if (intoType.IsEnum)
		{
			return BuildEnumCoercer(intoType);
		}

		// Generic types (Dictionary<,>, collections, etc.) are deserialized from JSON. Anything whose
		// shape is not JSON, or that fails to deserialize, returns null.
		if (intoType.IsGenericType)
		{
			return s =>
			{
				// Only text whose first non-blank character is '{', '[' or '"' is handed to
				// Json.NET. Bare numbers or words return null without being deserialized.
				if (!LooksLikeJson(s)) return null;
				try
				{
					return JsonConvert.DeserializeObject(s, intoType);
				}
				catch
				{
					return null;
				}
			};
		}

		// Numeric / char / string-like plain CLR types.
		return Type.GetTypeCode(intoType) switch
		{
			TypeCode.Int32  => s => TryParseInt32(s, out int v)  ? v : null,
			TypeCode.Int64  => s => TryParseInt64(s, out long v) ? v : null,
			TypeCode.Int16  => s => TryParseInt16(s, out short v) ? v : null,
			TypeCode.Byte   => s => TryParseByte(s, out byte v)  ? v : null,
			TypeCode.UInt32 => s => TryParseUInt32(s, out uint v) ? v : null,
			TypeCode.UInt64 => s => TryParseUInt64(s, out ulong v) ? v : null,
			TypeCode.UInt16 => s => TryParseUInt16(s, out ushort v) ? v : null,
			TypeCode.Single => s => TryParseSingle(s, out float v)   ? v : null,
			TypeCode.Double => s => TryParseDouble(s, out double v)  ? v : null,
			TypeCode.Decimal=> s => TryParseDecimal(s, out decimal v) ? v : null,
			TypeCode.DateTime => s => DateTime.TryParse(s, Culture, DateStyles, out DateTime v) ? v : null,
			TypeCode.Char => s =>
			{
				if (string.IsNullOrWhiteSpace(s)) return null;
				ReadOnlySpan<char> sp = s.AsSpan().Trim();
				return sp.Length == 1 ? sp[0] : null;
			},
			_ => (Func<string, object?>)(s => { try { return Convert.ChangeType(s, intoType); } catch { return null; } })
		};
	}

	private static Func<string, object?> BuildEnumCoercer(Type enumType)
	{
		Type underlying = Enum.GetUnderlyingType(enumType);
		TypeCode underlyingTypeCode = Type.GetTypeCode(underlying);

		return s =>
		{
			if (string.IsNullOrWhiteSpace(s)) return null;
			ReadOnlySpan<char> span = s.AsSpan().Trim();

			// Numeric input: parse with the enum's underlying numeric type.
			if (LooksNumeric(span))
			{
				return TryParseIntegral(span, underlyingTypeCode, out object? numeric)
					? Enum.ToObject(enumType, numeric!)
					: null;
			}

			// Name-based (case-insensitive).
			return Enum.TryParse(enumType, span.ToString(), ignoreCase: true, out object? parsed) ? parsed : null;
		};
	}

	// --- classifier helpers --------------------------------------------------

	private static bool LooksLikeJson(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return false;
		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			if (char.IsWhiteSpace(c)) continue;
			return c == '{' || c == '[' || c == '"';
		}
		return false;
	}

	// Bool: 1/true/yes/y/on -> true; 0/false/no/n/off -> false (case-insensitive). Anything else,
	// including null or whitespace, is not recognised and returns false from the method.
	private static bool TryParseBool(string? s, out bool value)
	{
		value = false;
		if (string.IsNullOrWhiteSpace(s)) return false;

		ReadOnlySpan<char> span = s.AsSpan().Trim();

		// Single-character "1" and "0" are checked first. Other single letters such as "y" or "n"
		// fall through to the word comparisons below.
		if (span.Length == 1)
		{
			char c = span[0];
			if (c == '1') { value = true;  return true; }
			if (c == '0') { value = false; return true; }
		}

		if (span.Equals("true",  StringComparison.OrdinalIgnoreCase)) { value = true;  return true; }
		if (span.Equals("false", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
		if (span.Equals("yes",   StringComparison.OrdinalIgnoreCase) || span.Equals("y",   StringComparison.OrdinalIgnoreCase) || span.Equals("on",  StringComparison.OrdinalIgnoreCase)) { value = true;  return true; }
		if (span.Equals("no",    StringComparison.OrdinalIgnoreCase) || span.Equals("n",   StringComparison.OrdinalIgnoreCase) || span.Equals("off", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }

		return false;
	}

	// "/Date(1700000000000)/" and "Date(...)" literal support, converted to local time.
	private static bool TryParseJsDateToLocal(string? s, out DateTime dt)
	{
		dt = default;
		if (string.IsNullOrWhiteSpace(s)) return false;

		ReadOnlySpan<char> span = s.AsSpan().Trim();
		int endIdx;

		if (span.StartsWith("/Date(", StringComparison.OrdinalIgnoreCase))
		{
			if (!span.EndsWith(")/", StringComparison.Ordinal)) return false;
			span = span[6..^2].Trim();
		}
		else if (span.StartsWith("Date(", StringComparison.OrdinalIgnoreCase))
		{
			if (!span.EndsWith(")", StringComparison.Ordinal)) return false;
			span = span[5..^1].Trim();
		}
		else return false;

		// optional "-0400" offset after the digits
		endIdx = IndexOfOffsetStart(span);
		if (endIdx >= 0) span = span[0..endIdx].Trim();
		if (span.Length == 0) return false;

		if (!long.TryParse(span, NumberStyles.Integer, Culture, out long ms)) return false;

		// Magnitudes of at least 10^11 are read as milliseconds since the Unix epoch (dates from 1973 on),
		// smaller ones as seconds (up to the year 5138), so neither form overflows the DateTime range.
		DateTime utc = Math.Abs(ms) >= 100_000_000_000L
			? DateTime.UnixEpoch.AddMilliseconds(ms)
			: DateTime.UnixEpoch.AddSeconds(ms);
		dt = utc.ToLocalTime();
		return true;
	}

	private static int IndexOfOffsetStart(ReadOnlySpan<char> span)
	{
		bool sawDigit = false;
		for (int i = 0; i < span.Length; i++)
		{
			char c = span[i];
			if ((uint)(c - '0') <= 9) { sawDigit = true; continue; }
			// A sign before any digit is part of the number, not an offset. This lets
			// "-86400000-0500" keep its negative count and cut only at the second '-'.
			if (!sawDigit) continue;
			if (c == '+' || c == '-') return i;
		}
		return -1;
	}

	private static bool LooksNumeric(ReadOnlySpan<char> span)
	{
		if (span.Length == 0) return false;
		int start = 0;
		if (span[0] == '+' || span[0] == '-') { start = 1; if (start >= span.Length) return false; }
		for (int i = start; i < span.Length; i++)
			if ((uint)(span[i] - '0') > 9) return false;
		return true;
	}

	// Enum integral parse matching the underlying type width.
	private static bool TryParseIntegral(ReadOnlySpan<char> span, TypeCode typeCode, out object? boxed)
	{
		boxed = null;
		switch (typeCode)
		{
			case TypeCode.SByte: if (sbyte.TryParse(span, NumberStyles.Integer, Culture, out sbyte sb)) { boxed = sb; return true; } return false;
			case TypeCode.Byte:  if (byte.TryParse(span, NumberStyles.Integer, Culture, out byte b))     { boxed = b;  return true; } return false;
			case TypeCode.Int16: if (short.TryParse(span, NumberStyles.Integer, Culture, out short s))  { boxed = s;  return true; } return false;
			case TypeCode.UInt16: if (ushort.TryParse(span, NumberStyles.Integer, Culture, out ushort us)) { boxed = us; return true; } return false;
			case TypeCode.Int32: if (int.TryParse(span, NumberStyles.Integer, Culture, out int i)) { boxed = i; return true; } return false;
			case TypeCode.UInt32: if (uint.TryParse(span, NumberStyles.Integer, Culture, out uint ui)) { boxed = ui; return true; } return false;
			case TypeCode.Int64: if (long.TryParse(span, NumberStyles.Integer, Culture, out long l)) { boxed = l; return true; } return false;
			case TypeCode.UInt64: if (ulong.TryParse(span, NumberStyles.Integer, Culture, out ulong ul)) { boxed = ul; return true; } return false;
			default: return false;
		}
	}

	private static bool TryParseInt32(string? s, out int value)
	{
		value = 0;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return int.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, Culture, out value);
	}

	private static bool TryParseInt64(string? s, out long value)
	{
		value = 0L;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return long.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, Culture, out value);
	}

	private static bool TryParseInt16(string? s, out short value)
	{
		value = 0;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return short.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, Culture, out value);
	}

	private static bool TryParseByte(string? s, out byte value)
	{
		value = 0;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return byte.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, Culture, out value);
	}

	private static bool TryParseUInt32(string? s, out uint value)
	{
		value = 0U;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return uint.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, Culture, out value);
	}

	private static bool TryParseUInt64(string? s, out ulong value)
	{
		value = 0UL;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return ulong.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, Culture, out value);
	}

	private static bool TryParseUInt16(string? s, out ushort value)
	{
		value = 0;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return ushort.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, Culture, out value);
	}

	private static bool TryParseSingle(string? s, out float value)
	{
		value = 0f;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return float.TryParse(s.AsSpan().Trim(), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
			NumberStyles.AllowLeadingSign   | NumberStyles.AllowDecimalPoint      | NumberStyles.AllowThousands |
			NumberStyles.AllowExponent, Culture, out value);
	}

	private static bool TryParseDouble(string? s, out double value)
	{
		value = 0d;
		if (string.IsNullOrWhiteSpace(s)) return false;
		return double.TryParse(s.AsSpan().Trim(), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
			NumberStyles.AllowLeadingSign   | NumberStyles.AllowDecimalPoint      | NumberStyles.AllowThousands |
			NumberStyles.AllowExponent, Culture, out value);
	}

	private static bool TryParseDecimal(string? s, out decimal value)
	{
		value = 0m;
		if (string.IsNullOrWhiteSpace(s)) return false;
		// NumberStyles.Number allows thousands separators, so "1,234.5" parses. Exponents such as
		// "1e3" are rejected for decimal.
		return decimal.TryParse(s.AsSpan().Trim(), NumberStyles.Number, Culture, out value);
	}
}
