/*
 * Marker attribute that can only be applied to an assembly, carrying no data.
 */
using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class EmbeddablePlugin : Attribute {
        public EmbeddablePlugin() {}
    }
}
