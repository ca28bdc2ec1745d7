using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModuleShared;

public static class MatchExtensions
{
    /// <summary>
    /// Maps a <see cref="Match"/> to an instance of <typeparamref name="T"/> by mapping the named groups in the match to the properties in <typeparamref name="T"/>
    /// </summary>
    /// <param name="throwOnFailedMatch">Defaults to true. If false, will return default of <typeparamref name="T"/> if the match is not successful</param>
    /// <param name="caseSensitiveGroups">Defaults to false. If true, will match the group names and properties in <typeparamref name="T"/> with case sensitivity</param>
    /// <returns>An instance of <typeparamref name="T"/> with properties populated from the named groups in the match</returns>
    /// <exception cref="InvalidOperationException">The regex match has failed and <paramref name="throwOnFailedMatch"/> is true</exception>
    /// <exception cref="InvalidOperationException">The type <typeparamref name="T"/> does not have a parameterless constructor</exception>
    public static T MapTo<T>(this Match m, bool throwOnFailedMatch = true, bool caseSensitiveGroups = false)
    {
        if (!m.Success)
        {
            if (throwOnFailedMatch)
            {
                throw new InvalidOperationException("The regex match was not successful.");
            }
            else
            {
                return default;
            }
        }

        // Numbered groups have numeric keys, so only named groups are kept for mapping.
        var namedgroups = m.Groups.Keys.Where(k => !int.TryParse(k, out _));
        if (!namedgroups.Any())
        {
            throw new InvalidOperationException("The regex match does not contain any named groups.");
        }

        try
        {
            // A type with no parameterless constructor throws MissingMethodException here, which
            // is rethrown below as InvalidOperationException.
            var instance = Activator.CreateInstance<T>();
            var properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var comparer = caseSensitiveGroups ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            var matchedValues = new Dictionary<string, string>(comparer);
            namedgroups.ForEach(n => matchedValues[n] = m.Groups[n].Value);
            foreach (var prop in properties)
            {
                // Properties with no matching group keep their defaults; groups with no matching
                // property are ignored.
                if (!matchedValues.TryGetValue(prop.Name, out var matchvalue))
                {
                    continue;
                }
                // The group text is converted to the property's type; a group that took no part in
                // the match gives an empty string.
                var value = matchvalue.CoerceInto(prop.PropertyType);
                prop.SetValue(instance, value);
            }

            return instance;
        }
        catch (MissingMethodException ex)
        {
            throw new InvalidOperationException("Type " + typeof(T).FullName + " must have a parameterless constructor to be used with MapTo.", ex);
        }
    }
}
