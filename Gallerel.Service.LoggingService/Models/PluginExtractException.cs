/*
 * A serializable exception for plugin extraction failures with the usual constructors; the
 * protected one rebuilds an instance from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Gallerel.Service.LoggingService.Models
{
    [Serializable]
    public class PluginExtractException : Exception
    {
        public PluginExtractException()
        {
        }

        public PluginExtractException(string message) : base(message)
        {
        }

        public PluginExtractException(string message, Exception inner) : base(message, inner)
        {
        }

        protected PluginExtractException(
          SerializationInfo info,
          StreamingContext context) : base(info, context)
        {
        }
    }
}
