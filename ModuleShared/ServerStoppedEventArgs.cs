/*
 * Signals a server stop; Time can be set only within this class.
 */
using System;

namespace ModuleShared
{
    public sealed class ServerStoppedEventArgs : EventArgs
    {
        public DateTime Time { get; private set; }
    }
}
