/*
 * Event data whose handlers can set Cancel, which starts false.
 */
using System;

namespace ModuleShared
{
        public class CancelableEventArgs<T> : EventArgs
    {
        public bool Cancel { get; set; } = false;
        public T Data { get; private set; }
    }
}
