/*
 * Provides reflection-based dispatch for web API method classes, plus the attributes and response
 * types those methods use. WebMethodsBase finds a public instance method by name on the concrete
 * subclass and invokes it, while attributes mark descriptions, login, compression and permission
 * needs. RequiresPermissionsAttribute also holds the permission logic: enums become dotted node
 * strings, Wildcard turns nodes containing * and ? into anchored regexes, and the most specific
 * matching node decides whether access is granted or denied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
	public abstract class WebMethodsBase
	{
		public IApplicationWrapper Application { get; set; }

		/// <summary>
		/// Returns null both for an unknown name and for a method that returns null or void;
		/// exceptions thrown inside the method arrive wrapped in TargetInvocationException.
		/// </summary>
		public object InvokeMethod(string methodName, params object[] args)
		{
			MethodInfo method = FindMethod(methodName);

			if (method == null)
				return null;

			return method.Invoke(this, args);
		}

		public MethodInfo FindMethod(string methodName)
		{
			// DeclaredOnly limits the search to public instance methods declared on the concrete
			// type itself, so inherited methods are not found. Two overloads with the same name
			// make GetMethod throw AmbiguousMatchException.
			return GetType().GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
		}

		public virtual MethodInfo UnknownMethodCall(string MethodName) => null;

		/// <summary>
		/// Use this method to add, remove, or modify features that this interface integration might support.
		/// </summary>
		/// <param name="features">List of features.</param>
		public virtual void UpdateFeatures(IFeatureManager features) { }

	}

	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class ParameterDescriptionAttribute : Attribute
	{
		public ParameterDescriptionAttribute(string Description, string Placeholder = "", string Suffix = "")
		{
			this.Description = Description;
			this.Placeholder = Placeholder;
			this.Suffix = Suffix;
		}

		public string Description { get; private set; }
		public string Placeholder { get; private set; }
		public string Suffix { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JSONMethodAttribute : Attribute
	{
		public string Description { get; private set; }
		public string Returns { get; private set; }

		public JSONMethodAttribute(string Description, string Returns = "")
		{
			this.Description = Description;
			this.Returns = Returns;
		}

		public JSONMethodAttribute()
		{ }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class PermissiveAcceptHeaderAttribute : Attribute
	{
		public PermissiveAcceptHeaderAttribute()
		{ }
	}

	[AttributeUsage(AttributeTargets.Method)]
    public sealed class UserActionAttribute : Attribute
    {
        public UserActionAttribute(string Name) => this.Name = Name;

        public string Name { get; private set; }
    }

    public class HTTPRawResponse
	{
		public Stream Data { get; private set; }

		public string ContentType { get; private set; }

		public HTTPRawResponse(byte[] data, string ContentType)
		{
			Data = new MemoryStream(data);
			this.ContentType = ContentType;
		}

		public HTTPRawResponse(Stream data, string ContentType)
		{
			Data = data;
			this.ContentType = ContentType;
		}
	}

	public class JSONRawResponse
	{
		public string JSON { get; private set; }

		public Stream Stream { get; private set; }

		/// <summary>
		/// Each constructor sets only one of JSON or Stream. A string argument binds to this
		/// overload and is kept as raw JSON text rather than serialized; any other object is
		/// serialized at construction.
		/// </summary>
		public JSONRawResponse(string JSONString) => JSON = JSONString;

		public JSONRawResponse(Stream FromStream) => Stream = FromStream;

		public JSONRawResponse(object FromObject) => JSON = Newtonsoft.Json.JsonConvert.SerializeObject(FromObject);
	}

	[AttributeUsage(AttributeTargets.Method)]
    public sealed class NoLoginRequiredAttribute : Attribute
    {
        public NoLoginRequiredAttribute(bool HideFromAPI = false) => this.HideFromAPI = HideFromAPI;

        public bool HideFromAPI { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NoCompressionAttribute : Attribute
    {
        public NoCompressionAttribute()
		{ }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class RequiresPermissionsAttribute : Attribute, IPermissionsAttribute
    {
        public IEnumerable<Type> EnumTypes { get; private set; }

		public IEnumerable<string> Nodes { get; private set; }

		/// <summary>
		/// OfType drops arguments that are not enums. A call passing only strings binds to the
		/// string[] overload instead, which stores them as nodes unchanged.
		/// </summary>
		public RequiresPermissionsAttribute(params object[] Permissions)
		{
			var perms = Permissions.OfType<Enum>();
			EnumTypes = perms.Select(p => p.GetType());
			Nodes = EnumsToNode(perms);
		}

		public RequiresPermissionsAttribute(params string[] Permissions)
		{
			EnumTypes = Array.Empty<Type>();
			Nodes = Permissions;
		}

		public static string EnumToNode(Enum Permission)
		{
			var t = Permission.GetType();
			string ns = t.Namespace.Replace("SylaLor.WebServer", "Core").RegexReplace("Module|Plugin", "");
			// Every "Permissions" substring is removed from the class name; for example, an enum
			// ServerPermissions with the value Start gives a node ending in "Server.Start".
			string className = t.Name.Replace("Permissions", "");
			string node = Permission.ToString();

			return $"{ns}.{className}.{node}";
		}

		public static IEnumerable<string> EnumsToNode(IEnumerable<Enum> Enums) => Enums.Select(EnumToNode);

		/// <summary>
		/// Counts dots, subtracts stars and adds one: "Core.Server.Start" scores 3 and "Core.*"
		/// scores 1. A leading "-" does not change the value.
		/// </summary>
		private static int PermissionSpecificity(string Permission) => Permission.Count(c => c == '.') - Permission.Count(c => c == '*') + 1;

		public static void ReducePermissions(IList<string> Permissions)
		{
			// Removes grants made redundant by a denial. For "-Core.Server.Start" (specificity 3),
			// the grant "Core.*.Start" (specificity 2) matches and is removed, while grants ending
			// in ".*" are always kept.
			var exceptions = Permissions.Where(p => p.StartsWith('-')).Select(p => p[1..]).ToList();
			var sample = Permissions.Where(p => !p.StartsWith('-'));

			exceptions.ForEach(r =>
			{
				// ToList materializes the matches before anything is removed, because sample is a
				// lazy view over Permissions and would otherwise be enumerated while it is being
				// changed.
				var _removePerm = sample.Where(p => !p.EndsWith(".*") && PermissionSpecificity(p) < PermissionSpecificity(r) && Wildcard.ToRegex(p).IsMatch(r)).ToList();
				_removePerm.ForEach(tr => Permissions.Remove(tr));
			});
		}

		public static bool? CalculatePermissionState(Enum Node, IEnumerable<string> Nodes) => CalculatePermissionState(EnumToNode(Node), Nodes);

		/// <summary>
		/// Returns null when no node matches; otherwise the most specific match wins, and at equal
		/// specificity a denial overrides a grant but not the reverse. For example, checking
		/// "Core.Server.Start" against ["Core.*", "-Core.Server.Start"]: "Core.*" grants at
		/// specificity 1, then the denial at specificity 3 sets the result to false.
		/// </summary>
		public static bool? CalculatePermissionState(string Node, IEnumerable<string> Nodes)
		{
			bool? result = null;
			int spec = int.MinValue;

			foreach (string u in Nodes.ToList())
			{
				if (u == null)
					continue;

				string node = u;

				int localSpec = PermissionSpecificity(node);

				bool explicitlyDenying = false;
				if (node.StartsWith('-'))
				{
					node = node[1..];
					explicitlyDenying = true;
				}

				var r = Wildcard.ToRegex(node);
				if (r.IsMatch(Node))
				{
					if (explicitlyDenying && localSpec >= spec)
					{
						spec = localSpec;
						result = false;
					}
					else if (localSpec > spec)
					{
						spec = localSpec;
						result = true;
					}
				}
			}

			return result;
		}
	}

	[AttributeUsage(AttributeTargets.Method)]
    public sealed class OptionalPermissionsAttribute : Attribute, IPermissionsAttribute
    {
        public IEnumerable<Type> EnumTypes { get; private set; }

		public IEnumerable<string> Nodes { get; private set; }

		public OptionalPermissionsAttribute(params object[] Permissions)
		{
			var perms = Permissions.OfType<Enum>();
			EnumTypes = perms.Select(p => p.GetType());
			Nodes = RequiresPermissionsAttribute.EnumsToNode(perms);
		}

		public OptionalPermissionsAttribute(params string[] Permissions)
		{
			EnumTypes = Array.Empty<Type>();
			Nodes = Permissions;
		}
	}

    public static class Wildcard
	{
		/// <summary>
		/// Escaping first makes every character literal. Then an unescaped ? becomes any single
		/// character, and * becomes one or more characters (zero or more with starMatchesEmpty). So
		/// "Core.*" gives ^Core\.(.+?)$, which matches "Core.Server" but not "Core.".
		/// </summary>
		public static Regex ToRegex(string pattern, bool starMatchesEmpty = false, RegexOptions options = RegexOptions.None)
		{
			string expression = "^" + Regex.Escape(pattern) + "$";
			expression = ReplaceUnescaped(expression, "?", @"(.)");
			expression = ReplaceUnescaped(expression, "*", starMatchesEmpty ? @"(.*?)" : @"(.+?)");

			return new Regex(expression, options);
		}

		internal static string ReplaceUnescaped(string data, string original, string replacement)
		{
			// Regex.Escape turns * into \* and a pattern backslash into \\. Half of the
			// backslashes before the symbol are kept, and if that half is odd the symbol stays
			// literal: "a\*" escapes to "a\\\*", the three backslashes become one, and the star
			// stays literal.
			return Regex.Replace(data, @"\\+\" + original, m =>
			{
				var dif = m.Value.Length - original.Length;
				return new string('\\', dif / 2) + ((dif / 2) % 2 == 0 ? replacement : original);
			});
		}

        public static Regex ToRegex(string pattern) => ToRegex(pattern, false, RegexOptions.None);
    }
}
