// Stand-in for the shared library's generic API models (IBSS.Libraries.Models.Generic.*).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using IBSS.Libraries.Model.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBSS.Libraries.Models.Generic.Api.Collection_Json
{
    /// <summary>
    /// A Collection+JSON document.
    /// </summary>
    [DataContract(Name = "ApiCollection", Namespace = "")]
    public class ApiCollection
    {
        [DataMember(Name = "collection")] public Collection Collection { get; set; }
    }

    [DataContract(Name = "Collection", Namespace = "")]
    [KnownType(typeof(Artifacts.Information))]
    public class Collection
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "href")] public Uri Href { get; set; }
        [DataMember(Name = "items")] public List<Item> Items { get; set; }
        [DataMember(Name = "error")] public Error Error { get; set; }
    }

    [DataContract(Name = "Item", Namespace = "")]
    [KnownType(typeof(Artifacts.Information))]
    public class Item
    {
        [DataMember(Name = "data")] public object Data { get; set; }
    }

    [DataContract(Name = "Error", Namespace = "")]
    public class Error
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }
}

namespace IBSS.Libraries.Models.Generic.Artifacts
{
    public enum ArtifactType
    {
        Service,
        Website,
        Database,
    }

    [DataContract(Name = "Information", Namespace = "")]
    public class Information
    {
        [DataMember] public ArtifactType Type { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public Dictionary<string, string> Properties { get; set; }
    }

    /// <summary>
    /// An installed part of the product, as the ProductArtifactsPath parameter lists them.
    /// </summary>
    public class Artifact
    {
        public ArtifactTypes ArtifactType { get; set; }
        public string Name { get; set; }
        public Uri Uri { get; set; }
        public string XApiKey { get; set; }
    }
}

namespace IBSS.Libraries.Models.Generic.Artifacts.Extensions
{
    public static class ArtifactExtensions
    {
        /// <summary>
        /// Picks the artifact of that type out of the product's artifact list (a JSON array), or
        /// null when it has none.
        /// </summary>
        public static Artifact GetArtifactFromJsonString(this string json, ArtifactTypes type)
            => JsonConvert.DeserializeObject<List<Artifact>>(json ?? "[]", new Newtonsoft.Json.Converters.StringEnumConverter())?.FirstOrDefault(a => a.ArtifactType == type);
    }
}

namespace IBSS.Libraries.Models.Generic.Validation
{
    public class EntityValidationResult
    {
        public EntityValidationResult(IList<ValidationResult> errors = null)
        {
            Errors = errors ?? new List<ValidationResult>();
        }

        public IList<ValidationResult> Errors { get; }

        public bool HasError => Errors.Count > 0;
    }
}
