using System;
using System.Net.Http;

namespace ModuleShared
{
    /// <summary>
    /// Declares the route and HTTP method under which a module method is exposed
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RouteAttribute : Attribute
    {
        /// <summary>
        /// Methods declared with only a route are exposed as GET.
        /// </summary>
        public RouteAttribute(string route)
        {
            Route = route;
            Method = HttpMethod.Get;
        }

        public RouteAttribute(string route, HttpMethod method) : this(route)
        {
            this.Method = method;
        }

        public string Route { get; set; }
        public HttpMethod Method { get; set; }
    }
}
