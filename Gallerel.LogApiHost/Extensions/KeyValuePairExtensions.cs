namespace Gallerel.LogApiHost.Extensions
{
	using System.Collections.Generic;
	using System.Linq;

	public static class KeyValuePairExtensions
	{
		/// <summary>
		/// Lists every id and name, e.g. "0 = Receive, 1 = Send".
		/// </summary>
		public static string KeyValuePairToString(this IEnumerable<KeyValuePair<int, string>> pairs)
		{
			return string.Join(", ", pairs.Select(p => $"{p.Key} = {p.Value}"));
		}
	}
}
