// Stand-in for Swagger-Net (not served): the document model and filter interfaces, the
// annotations, and a small generator that builds a Swagger 2.0 document from Web API's ApiExplorer,
// runs the registered filters and serves it at swagger/docs/{apiVersion}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json;
using Swagger.Net.Annotations;
using Swagger.Net.Examples;

namespace Swagger.Net
{
    /// <summary>
    /// Builds a Swagger 2.0 document from Web API's ApiExplorer on each request to the route that
    /// EnableSwagger maps. SwaggerDocsHandler creates a SwaggerGenerator, which adds one Operation
    /// per API description under that description's path and turns parameter and response types
    /// into schemas through a fresh SchemaRegistry. The registry returns inline schemas for simple
    /// types and a $ref for object types. It stores each object schema under its type name before
    /// walking the type's properties, so recursive types end. Schema filters run once per new
    /// definition, document filters run once after all paths, and the result is serialized without
    /// null fields.
    /// </summary>
    public class SwaggerDocument
    {
        public string swagger = "2.0";
        public Info info;
        public string host;
        public string basePath;
        public IDictionary<string, PathItem> paths;
        public IDictionary<string, Schema> definitions;
    }

    public class Info
    {
        public string version;
        public string title;
    }

    public class PathItem
    {
        public Operation get;
        public Operation put;
        public Operation post;
        public Operation delete;
        public Operation patch;
    }

    public class Operation
    {
        public IList<string> tags;
        public string operationId;
        public IList<string> consumes;
        public IList<string> produces;
        public IList<Parameter> parameters;
        public IDictionary<string, Response> responses;
        public bool? deprecated;
    }

    public class Parameter
    {
        public string name;
        [JsonProperty("in")] public string @in;
        public bool? required;
        public string type;
        public Schema schema;
    }

    public class Response
    {
        public string description;
        public Schema schema;
        public object examples;
    }

    public class Schema
    {
        [JsonProperty("$ref")] public string @ref;
        public string type;
        public string format;
        public IDictionary<string, Schema> properties;
        public Schema items;
        [JsonProperty("enum")] public IList<object> @enum;
        public object example;
    }

    /// <summary>
    /// The document's definitions: one schema per object type, referred to by name.
    /// </summary>
    public class SchemaRegistry
    {
        private readonly IEnumerable<ISchemaFilter> filters;

        public SchemaRegistry(IEnumerable<ISchemaFilter> filters) => this.filters = filters;

        public IDictionary<string, Schema> Definitions { get; } = new SortedDictionary<string, Schema>();

        public Schema GetOrRegister(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(Guid) || type == typeof(Uri)) return new Schema { type = "string", format = type == typeof(Guid) ? "uuid" : null };
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return new Schema { type = "string", format = "date-time" };
            if (type == typeof(bool)) return new Schema { type = "boolean" };
            if (type == typeof(byte[])) return new Schema { type = "string", format = "byte" };
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return new Schema { type = "integer", format = "int32" };
            if (type == typeof(long)) return new Schema { type = "integer", format = "int64" };
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return new Schema { type = "number", format = "double" };
            if (type.IsEnum) return new Schema { type = "integer", format = "int32", @enum = Enum.GetValues(type).Cast<object>().Select(v => (object)Convert.ToInt32(v)).ToList() };
            if (type == typeof(object)) return new Schema { type = "object" };

            var dictionary = type.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            // Dictionaries become a plain object schema in this stub, with no additionalProperties
            // schema for the value type as the library gives.
            if (dictionary != null) return new Schema { type = "object" };
            var enumerable = type.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable != null) return new Schema { type = "array", items = GetOrRegister(enumerable.GetGenericArguments()[0]) };

            var name = type.Name;
            if (!Definitions.ContainsKey(name))
            {
                var schema = new Schema { type = "object", properties = new SortedDictionary<string, Schema>() };
                Definitions[name] = schema;
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    schema.properties[property.Name] = GetOrRegister(property.PropertyType);
                }
                foreach (var filter in filters)
                {
                    filter.Apply(schema, this, type);
                }
            }
            return new Schema { @ref = "#/definitions/" + name };
        }
    }

    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }

    public interface ISchemaFilter
    {
        void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type);
    }

    public class SwaggerDocsConfig
    {
        internal string Version = "v1";
        internal string Title = "API";
        internal readonly List<IDocumentFilter> DocumentFilters = new List<IDocumentFilter>();
        internal readonly List<ISchemaFilter> SchemaFilters = new List<ISchemaFilter>();

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void DocumentFilter<T>() where T : IDocumentFilter, new() => DocumentFilters.Add(new T());

        public void SchemaFilter<T>() where T : ISchemaFilter, new() => SchemaFilters.Add(new T());
    }

    public static class HttpConfigurationExtensions
    {
        /// <summary>
        /// Serves the Swagger document at swagger/docs/{apiVersion}.
        /// </summary>
        public static void EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            var docs = new SwaggerDocsConfig();
            configure(docs);
            config.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerDocsHandler(config, docs));
        }
    }

    public class SwaggerGenerator
    {
        private readonly IApiExplorer apiExplorer;
        private readonly SwaggerDocsConfig config;

        public SwaggerGenerator(IApiExplorer apiExplorer, SwaggerDocsConfig config)
        {
            this.apiExplorer = apiExplorer;
            this.config = config;
        }

        public SwaggerDocument GetSwagger(Uri root)
        {
            var registry = new SchemaRegistry(config.SchemaFilters);
            var document = new SwaggerDocument
            {
                info = new Info { version = config.Version, title = config.Title },
                host = root.Authority,
                basePath = "/",
                paths = new Dictionary<string, PathItem>(),
            };

            foreach (var api in apiExplorer.ApiDescriptions.Where(a => !a.RelativePath.StartsWith("swagger")))
            {
                var path = "/" + api.RelativePath.Split('?')[0];
                if (!document.paths.TryGetValue(path, out var item))
                {
                    item = document.paths[path] = new PathItem();
                }

                var operation = CreateOperation(api, registry);
                switch (api.HttpMethod.Method)
                {
                    case "GET": item.get = operation; break;
                    case "POST": item.post = operation; break;
                    case "PUT": item.put = operation; break;
                    case "DELETE": item.delete = operation; break;
                    // Every method other than GET, POST, PUT and DELETE lands on patch here,
                    // although the library's path item also has head and options.
                    default: item.patch = operation; break;
                }
            }

            document.definitions = registry.Definitions;
            foreach (var filter in config.DocumentFilters)
            {
                filter.Apply(document, registry, apiExplorer);
            }
            return document;
        }

        private static Operation CreateOperation(ApiDescription api, SchemaRegistry registry)
        {
            var action = api.ActionDescriptor;
            var operation = new Operation
            {
                tags = new List<string> { action.ControllerDescriptor.ControllerName },
                operationId = action.ControllerDescriptor.ControllerName + "_" + action.ActionName,
                produces = new List<string> { "application/json" },
                parameters = new List<Parameter>(),
                responses = new SortedDictionary<string, Response>(),
                deprecated = action.GetCustomAttributes<ObsoleteAttribute>().Any() ? true : (bool?)null,
            };

            var requestExample = action.GetCustomAttributes<SwaggerRequestExampleAttribute>().FirstOrDefault();
            foreach (var p in api.ParameterDescriptions)
            {
                var fromBody = p.Source == ApiParameterSource.FromBody;
                var schema = registry.GetOrRegister(p.ParameterDescriptor.ParameterType);
                if (fromBody && requestExample != null)
                {
                    schema.example = ((IExamplesProvider)Activator.CreateInstance(requestExample.ExamplesProviderType)).GetExamples();
                }
                operation.parameters.Add(new Parameter
                {
                    name = p.Name,
                    @in = fromBody ? "body" : "query",
                    required = !p.ParameterDescriptor.IsOptional,
                    schema = fromBody ? schema : null,
                    type = fromBody ? null : schema.type,
                });
            }

            var examples = action.GetCustomAttributes<SwaggerResponseExampleAttribute>().ToDictionary(e => e.StatusCode, e => e.ExamplesProviderType);
            foreach (var response in action.GetCustomAttributes<SwaggerResponseAttribute>())
            {
                operation.responses[((int)response.StatusCode).ToString()] = new Response
                {
                    description = response.Description ?? response.StatusCode.ToString(),
                    schema = response.Type == null ? null : registry.GetOrRegister(response.Type),
                    examples = examples.TryGetValue(response.StatusCode, out var provider)
                        ? new Dictionary<string, object> { ["application/json"] = ((IExamplesProvider)Activator.CreateInstance(provider)).GetExamples() }
                        : null,
                };
            }
            // With no SwaggerResponse attribute this stub gives a bare 200 response with no
            // schema, while the library derives the 200 schema from the action's return type.
            if (operation.responses.Count == 0)
            {
                operation.responses["200"] = new Response { description = "OK" };
            }
            return operation;
        }
    }

    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration httpConfig;
        private readonly SwaggerDocsConfig config;

        public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            this.httpConfig = httpConfig;
            this.config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var document = new SwaggerGenerator(httpConfig.Services.GetApiExplorer(), config).GetSwagger(request.RequestUri);
            var json = JsonConvert.SerializeObject(document, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }
}

namespace Swagger.Net.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        public SwaggerResponseAttribute(HttpStatusCode statusCode) => StatusCode = statusCode;

        public HttpStatusCode StatusCode { get; }
        public string Description { get; set; }
        public Type Type { get; set; }
    }
}

namespace Swagger.Net.Examples
{
    public interface IExamplesProvider
    {
        object GetExamples();
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerRequestExampleAttribute : Attribute
    {
        public SwaggerRequestExampleAttribute(Type requestType, Type examplesProviderType)
        {
            RequestType = requestType;
            ExamplesProviderType = examplesProviderType;
        }

        public Type RequestType { get; }
        public Type ExamplesProviderType { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerResponseExampleAttribute : Attribute
    {
        public SwaggerResponseExampleAttribute(HttpStatusCode statusCode, Type examplesProviderType)
        {
            StatusCode = statusCode;
            ExamplesProviderType = examplesProviderType;
        }

        public HttpStatusCode StatusCode { get; }
        public Type ExamplesProviderType { get; }
    }
}
