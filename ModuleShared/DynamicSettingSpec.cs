#nullable enable

using System.Collections.Generic;
using System.Diagnostics;

namespace ModuleShared;

/// <summary>
/// Describes one configurable setting: how it is labeled and grouped in the GUI, how it is written
/// to the command line or config file, and what values it accepts.
/// </summary>
public class DynamicSettingSpec
{
    public string? DisplayName { get; set; }
    public string? FieldName { get; set; }
    public string? Description { get; set; }
    public string? Meta { get; set; }
    public string? Keywords { get; set; }
    public string? InputType { get; set; }
    /// <summary>
    /// Used to group together settings applicable to a given aspect
    /// </summary>
    public string? Category { get; set; }
    /// <summary>
    /// Used to group together settings applicable to a subsection of a <see cref="Category"/>
    /// </summary>
    public string? Subcategory { get; set; }
    /// <summary>
    /// Used when the field name and the object that contains the value don't match to avoid clobbering
    /// An example is passing things like Username and Password when the settings object Username and Password fields are actually WebUsername and WebPassword
    /// </summary>
    public string? ParamFieldName { get; set; }
    /// <summary>
    /// Used when a setting acts as a flag, only exists, or doesn't exist. So it requires the flag value, such as --test.
    /// </summary>
    public bool IsFlagArgument { get; set; } = false;
    /// <summary>
    /// The literal written for a flag argument when it is set, e.g. "--test".
    /// </summary>
    public string? FlagValue { get; set; }
    /// <summary>
    /// Whether this setting is included with the command line parameters
    /// </summary>
    public bool IncludeInCommandLine { get; set; } = false;
    /// <summary>
    /// Whether this setting is included inside of the configuration file
    /// </summary>
    public bool IncludeInConfigFile { get; set; } = false;
    /// <summary>
    /// Rules set in place for Blueprint applications so the relevant process can handle them in a unique way
    /// </summary>
    public string? Special { get; set; }
    /// <summary>
    /// Specifies the string value for the default, highlighted when the value doesn't match
    /// </summary>
    public string? DefaultValue { get; set; }
    /// <summary>
    /// Used to place a pre-fill inside of the GUI frontend
    /// </summary>
    public string? Placeholder { get; set; }
    /// <summary>
    /// This is displayed at the end of the setting input when in the GUI frontend
    /// </summary>
    public string? Suffix { get; set; }
    /// <summary>
    /// Marks the setting as one that must be given a value.
    /// </summary>
    public bool Required { get; set; } = false;
    /// <summary>
    /// Decides whether or not to write the value if the value is an empty string
    /// </summary>
    public bool SkipIfEmpty { get; set; } = false;
    /// <summary>
    /// Allowed choices for an enumerated setting, keyed by the stored value.
    /// </summary>
    public Dictionary<string, string>? EnumValues { get; set; }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float? minValue = null;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float? maxValue = null;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float? multiplier = null;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float? multipleOf = null;
    /// <summary>
    /// If present, should be the prefix to put before each value of the list. IE a list of "--option apple, --option orange".. the prefix would be "--option"
    /// </summary>
    public string? ListValuePrefix { get; set; } = null;
    /// <summary>
    /// Joins the list values; with ListValuePrefix each item carries the prefix before it.
    /// </summary>
    public string ListValueSeparator { get; set; } = ", ";
    /// <summary>
    /// -1 means no length limit.
    /// </summary>
    public int MaxLength { get; set; } = -1;
    public bool Hidden { get; set; } = false;
    public bool ExcludeFromImport { get; set; } = false;
    /// <summary>
    /// Sort position among settings; defaults to 10, so lower values come first.
    /// </summary>
    public int Order { get; set; } = 10;
    /// <summary>
    /// Null means no lower bound; the same holds for MaxValue, Multiplier and MultipleOf.
    /// </summary>
    public float? MinValue { get => minValue; set => minValue = value; }
    public float? MaxValue { get => maxValue; set => maxValue = value; }
    public float? Multiplier { get => multiplier; set => multiplier = value; }
    public float? MultipleOf { get => multipleOf; set => multipleOf = value; }
    public override string ToString() => $"{DisplayName} ({FieldName})";
}
