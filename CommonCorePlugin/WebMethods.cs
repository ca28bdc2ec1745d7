/*
 * Web API class for the plugin; it adds no methods and only holds the application wrapper.
 */
using ModuleShared;

namespace CommonCorePlugin
{
    public class WebMethods : WebMethodsBase
    {
        private readonly IApplicationWrapper app;
        public WebMethods(IApplicationWrapper app)
        {
            this.app = app;
        }
    }
}
