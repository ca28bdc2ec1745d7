using System;

namespace ModuleShared
{
    /// <summary>
    /// Marks a member or class as 'Insecure'
    /// 
    /// Which means its potentially vulnerable and should not be used by plugins
    /// 
    /// Static Application Security Testing can produce false positives
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class InsecureAttribute : Attribute { }
}
