/*
 * Downloads a JSON release manifest from a fixed URL, deserializes it into release streams of
 * versions and builds, and can filter it down to one platform. GetCachedPlatformManifest wraps
 * FetchAsync with a static single-entry cache keyed by platform and age, so repeated calls within
 * the age limit skip the download.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ModuleShared
{
	public class VersionManifest
	{
		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }

		[JsonProperty("streams")]
		public Dictionary<string, ReleaseStream> Streams { get; set; }

		/// <summary>
		/// One static client is shared by all fetches; a request taking over 30 seconds fails and
		/// ends up in FetchAsync's catch.
		/// </summary>
		private static readonly HttpClient web = new HttpClient()
		{
			Timeout = TimeSpan.FromSeconds(30),
		};

		[JsonIgnore]
		public static string Source { get => "https://cdn-downloads.example/AMP/manifest.json"; }

		[JsonIgnore]
		public static string Mirror { get; set; } = "";

		public static async Task<VersionManifest> FetchAsync(string forPlatform = null)
		{
			try
			{
				string manifestData = await web.GetStringAsync(Source);
				var data = JsonConvert.DeserializeObject<VersionManifest>(manifestData);

				if (string.IsNullOrWhiteSpace(forPlatform))
					return data;

				// Filters in place: each stream keeps only the versions whose Platform equals
				// forPlatform exactly, so a stream can be left with an empty list.
				data.Streams.Values.ForEach(x => x.Versions.RemoveAll(v => v.Platform != forPlatform));

				return data;
			}
			catch (Exception ex)
			{
				// Any failure, from the network or from JSON parsing, is logged and turned into a
				// null result, so callers must check for null.
				Utilities.DefaultLogger.WriteException(ex);
				return null;
			}
		}

		private static VersionManifest cachedManifest;
		private static DateTime lastCacheTime;
		private static string cachedPlatform;

		/// <summary>
		/// The cached manifest is reused only when it is no older than maxAgeMinutes; with the
		/// default of 120, a manifest cached 121 minutes ago is fetched again.
		/// </summary>
		public static async Task<VersionManifest> GetCachedPlatformManifest(string forPlatform, bool ignoreCache = false, int maxAgeMinutes = 120)
		{
			// A cached manifest is returned only to a call for the platform it was filtered for.
			if (!ignoreCache && cachedManifest != null && cachedPlatform == forPlatform && DateTime.UtcNow.Subtract(lastCacheTime).TotalMinutes <= maxAgeMinutes)
				return cachedManifest;

			var newManifest = await FetchAsync(forPlatform);

			// A fetch with a null platform is returned unfiltered and is never cached; a failed
			// fetch stores null, so the next call downloads again.
			if (forPlatform != null)
			{
				cachedManifest = newManifest;
				cachedPlatform = forPlatform;
				lastCacheTime = DateTime.UtcNow;
			}

			return newManifest;
		}
	}

	public class DownloadMirror
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("country")]
		public string Country { get; set; }

		[JsonProperty("baseURL")]
		public string BaseURL { get; set; }
	}

	public class ReleaseStream
	{
		[JsonProperty("minimumVersion")]
		public Version MinimumVersion { get; set; }

		[JsonProperty("versions")]
		public List<ReleaseVersion> Versions { get; set; }
	}

	public class ReleaseVersion
	{
		[JsonProperty("platform")]
		public string Platform { get; set; }

		[JsonProperty("version")]
		public Version Version { get; set; }

		[JsonProperty("codename")]
		public string Codename { get; set; }

		[JsonProperty("releaseNotesURL")]
		public string ReleaseNotesURL { get; set; }

		[JsonProperty("latestBuild")]
		public string LatestBuild { get; set; }

		[JsonProperty("latestBuildTimestamp")]
		public DateTime LatestBuildTimestamp { get; set; }

		[JsonProperty("builds")]
		public List<ReleaseBuild> Builds { get; set; }

		public override string ToString() => Version.ToString();
	}

	public class ReleaseBuild
	{
		[JsonProperty("timestamp")]
		public DateTime Timestamp { get; set; }

		[JsonProperty("buildNumber")]
		public string BuildNumber { get; set; }
	}
}
