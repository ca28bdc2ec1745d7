using System;
using IBSS.Libraries.Model.Config;

namespace Gallerel.Service.LoggingService.Exceptions
{
    /// <summary>
    /// A log database could not be created or used.
    /// </summary>
    [Serializable]
    public class LogDatabaseException : Exception
    {
        public LogDatabaseException(string message) : base(message)
        {
        }

        /// <summary>
        /// The database concerned, when it is known.
        /// </summary>
        public LogDatabase LogDatabase { get; set; }
    }
}
