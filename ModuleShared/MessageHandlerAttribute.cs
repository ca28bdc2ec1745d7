/*
 * Method attribute that may be applied several times to one method, holding a regular expression,
 * an integer priority and an other-handlers flag.
 */
using System;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MessageHandlerAttribute : Attribute
    {
        public Regex Expression { get; private set; }
        public int Priority { get; private set; }
        public bool AllowOtherHandlers { get; private set; }
    }
}
