/*
 * Data-free marker attribute, applicable only to classes and methods.
 */
using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class RequiresAdminAccessAttribute : Attribute { }
}
