using System;

namespace ModuleShared
{
    /// <summary>
    /// Ignores the parameter in API docs
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ApiIgnoreAttribute : Attribute { }
}
