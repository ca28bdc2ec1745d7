namespace ModuleShared
{
    /// <summary>
    /// Base of every plugin the panel loads. The panel builds the plugin through its constructor,
    /// handing in the host services it asks for, then calls Init and PostInit.
    /// </summary>
    public abstract class AMPPlugin : PluginBase
    {
        /// <summary>
        /// Sets up the plugin and hands back its API methods, or null when it has none.
        /// </summary>
        public abstract void Init(out WebMethodsBase? APIMethods);
    }
}
