/*
 * Holds the web session for the current async flow, so each request's awaited calls see their own
 * session.
 */
using System.Threading;

namespace ModuleShared
{
    public static class AmpSession
    {
        private readonly static AsyncLocal<IWebSession> _CurrentAsync = new AsyncLocal<IWebSession>();

        public static IWebSession Current
        {
            get => _CurrentAsync.Value;
            internal set => _CurrentAsync.Value = value;
        }
    }
}
