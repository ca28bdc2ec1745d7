// Stand-in for the shared library's API client (IBSS.Libraries.Api): reaches another Gallerel
// service's IBaseContract over HTTP.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;
using IBSS.Libraries.Models.Generic.Artifacts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBSS.Libraries.Api
{
    public class ApiConnectionManager
    {
        private readonly Artifact artifact;

        public ApiConnectionManager(Artifact artifact)
        {
            this.artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        }

        public bool UseDefaultCredentials { get; set; }

        /// <summary>
        /// GETs Information from the artifact's Uri and unwraps the first item of the collection.
        /// </summary>
        public Information Information()
        {
            using (var client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = UseDefaultCredentials }) { Timeout = TimeSpan.FromSeconds(30) })
            {
                var uri = new Uri(artifact.Uri.AbsoluteUri.TrimEnd('/') + "/Information");
                var response = client.GetAsync(uri).GetAwaiter().GetResult();
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new WebException($"{uri} answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
                }

                var collection = JObject.Parse(body);
                var data = (collection["collection"] ?? collection["Collection"])?["items"]?.FirstOrDefault()?["data"];
                return data?.ToObject<Information>() ?? throw new WebException($"{uri} answered no information.");
            }
        }
    }
}
