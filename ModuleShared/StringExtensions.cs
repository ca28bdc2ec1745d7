/*
 * String extension helpers for regex matching and replacement, containment under a chosen
 * StringComparison, ANSI escape removal, loose boolean parsing, and turning text into typed
 * values. The matching helpers treat a null string as empty. CoerceInto forwards to
 * TypeCoercion.CoerceOrNull. The obsolete CoerceIntoOLD has its own conversion chain: it picks a
 * branch by target type after unwrapping Nullable<T> and enums to their underlying types.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.RegularExpressions;

using Newtonsoft.Json;

namespace ModuleShared;

public static partial class StringExtensions
{

    public static bool IsMatch(this string check, string pattern, RegexOptions options = RegexOptions.None) => Regex.IsMatch(check ?? "", pattern, options);
    public static bool IsMatch(this string check, Regex regex) => regex.IsMatch(check ?? "");

    public static bool Match(this string check, string pattern, out Match match)
    {
        match = Regex.Match(check ?? "", pattern);
        return match.Success;
    }
    public static bool Match(this string check, Regex regex, out Match match)
    {
        match = regex.Match(check ?? "");
        return match.Success;
    }

    /// <summary>
    /// Inserts a space at each lower-to-upper boundary and before the last capital of an upper-case
    /// run. "HelloWorld" matches "oW" in the third alternative and becomes "Hello World".
    /// </summary>
    public static string DeCamelCase(this string original) => RegexReplace(original, "([a-z])([A-Z]+$)|([A-Z]+)([A-Z])|([a-z])([A-Z])", "$1$3$5 $2$4$6", RegexOptions.None);
    public static string RegexReplace(this string original, string pattern, string replacement, RegexOptions options = RegexOptions.None) => Regex.Replace(original, pattern, replacement, options);


    /// <summary>
    /// IndexOf gives -1 when value is absent, so any index from 0 up counts as found.
    /// </summary>
    public static bool Contains(this string original, string value, StringComparison comparisonType) => original.IndexOf(value, 0, comparisonType) > -1;

    public static string[] Split(this string original, string separator, StringSplitOptions options = StringSplitOptions.None) => original.Split([separator], options);

    /// <summary>
    /// Removes escape sequences that start with the ESC character, such as colour and cursor codes,
    /// by replacing each match with an empty string.
    /// </summary>
    public static string StripANSI(this string original) => RegexReplace(original, "\\e\\[(\\d+;)*(\\d+)?[ABCDHJKfmsu]|\\e\\[?[?\\>\\=\\da-z]+", string.Empty, RegexOptions.None);

    /// <summary>
    /// Recognises 1/0, on/off, yes/no, y/n and true/false in any case. Null or whitespace input
    /// gives false, as does any other text bool.TryParse rejects, such as "maybe".
    /// </summary>
    public static bool GetBool(this string Value)
    {
        // Empty strings are false.
        if (string.IsNullOrWhiteSpace(Value))
        {
            return false;
        }

        switch (Value.ToLowerInvariant())
        {
            case "1":
            case "on":
            case "yes":
            case "y":
            case "true":
                {
                    return true;
                }

            case "0":
            case "off":
            case "no":
            case "n":
            case "false":
                {
                    return false;
                }

            default:
                {
                    _ = bool.TryParse(Value, out var b);
                    return b;
                }
        }
    }

    /// <summary>
    /// The attribute tells callers that a non-null source yields a non-null result.
    /// </summary>
    [return: NotNullIfNotNull(nameof(source))]
    public static T? CoerceInto<T>(this string source) => (T?)TypeCoercion.CoerceOrNull(source, typeof(T));
    public static object? CoerceInto(this string source, Type intoType) => TypeCoercion.CoerceOrNull(source, intoType);

    /// <summary>
    /// Checks the target type in a fixed order. Nullable&lt;T&gt; is unwrapped into t, while
    /// intoType keeps the declared type for the string check, the bool check and the enum
    /// construction.
    /// </summary>
    [Obsolete("Use TypeCoercion.CoerceOrNull instead")]
    public static object? CoerceIntoOLD(this string source, Type intoType)
    {
        Type t = intoType;
        var isEnum = false;
        object? value = null;

        // Generic types other than Nullable<T> are read as JSON, and any deserialization error
        // returns null instead of throwing.
        if (intoType.IsGenericType && intoType.GetGenericTypeDefinition() != typeof(Nullable<>))
        {
            // Should really only be a type we use for config ( List<T>, Dictionary<TKey, TValue> )
            try
            {
                return JsonConvert.DeserializeObject(source, intoType);
            }
            catch
            {
                return null;
            }
        }

        if (intoType.IsGenericType && intoType.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            t = Nullable.GetUnderlyingType(intoType)!;
        }

        // Non-nullable bool always goes through GetBool. bool? does so only for non-empty text, so
        // an empty string for bool? falls to the final branch and returns null.
        if (intoType == typeof(string)) return source;
        else if (t == typeof(bool) && (t == intoType || !string.IsNullOrEmpty(source)))
        {
            return source.GetBool();
        }

        // Due to permission level types we can't just do an Enum.Parse on the string as these values only make sense to the 
        // provider that created it.
        if (t.BaseType == typeof(Enum))
        {
            // Enums are converted through their underlying integer type, and isEnum later routes
            // them to Enum.ToObject or Enum.Parse.
            t = Enum.GetUnderlyingType(t);
            isEnum = true;
        }

        if (t == typeof(DateTime))
        {
            // A match such as "Date(1000)" is read as milliseconds since the Unix epoch (here one
            // second after it) and converted to local time. Other text goes to DateTime.TryParse
            // and throws if that fails.
            var r = MatchJsDateRegex().Match(source);
            if (r.Success)
            {
                if (!long.TryParse(r.Groups[1].Value, out var millisecondsSinceEpoch))
                {
                    throw new ArgumentException(source + " is not a valid DateTime");
                }

                // JS ticks since Epoch in Milliseconds
                value = DateTime.UnixEpoch.AddMilliseconds(millisecondsSinceEpoch).ToLocalTime();
            }
            else
            {
                if (DateTime.TryParse(source, out var d))
                {
                    value = d;
                }
                else
                {
                    throw new ArgumentException(source + " is not a valid DateTime");
                }
            }
        }
        else if (t == typeof(Version))
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                value = new Version(0, 0, 0, 0);
            }
            else
            {

                if (Version.TryParse(source, out var v))
                {
                    value = v;
                }
                else
                {
                    throw new ArgumentException(source + " is not a valid Version");
                }
            }
        }
        else if (t == typeof(Guid))
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                value = Guid.Empty;
            }
            else
            {
                if (Guid.TryParse(source, out var v))
                {
                    value = v;
                }
                else
                {
                    throw new ArgumentException(source + " is not a valid Guid");
                }
            }
        }
        else if (t == typeof(Uri))
        {
            if (!Uri.TryCreate(source, UriKind.RelativeOrAbsolute, out var uri))
            {
                throw new ArgumentException(source + " is not a valid Uri");
            }

            value = uri;
        }
        else if (t == typeof(IPAddress))
        {
            if (string.IsNullOrEmpty(source))
            {
                // Empty text returns IPAddress.Any at once, skipping the final return.
                return IPAddress.Any;
            }
            else
            {
                if (!IPAddress.TryParse(source, out var ip))
                {
                    throw new ArgumentException(source + " is not a valid IPAddress");
                }

                value = ip;
            }
        }
        else
        {
            // Empty text leaves value null for every remaining type. An all-digit enum string is
            // converted to the underlying type and then to the enum, so "2" gives the value 2;
            // names are parsed ignoring case.
            if (!string.IsNullOrEmpty(source))
            {
                if (isEnum)
                {

                    if (source.IsMatch("^\\d+$"))
                    {
                        value = Convert.ChangeType(source, t);
                        value = Enum.ToObject(Nullable.GetUnderlyingType(intoType) ?? intoType, value);
                    }
                    else
                    {
                        value = Enum.Parse(Nullable.GetUnderlyingType(intoType) ?? intoType, source, true);
                    }
                }
                else
                {
                    value = Convert.ChangeType(source, t);
                }
            }
        }

        return value;
    }

    /// <summary>
    /// Group 1 captures the digits after "Date(". Only the first letter may be either case.
    /// </summary>
    [GeneratedRegex("^[dD]ate\\((\\d+)\\)?$")]
    private static partial Regex MatchJsDateRegex();
}
