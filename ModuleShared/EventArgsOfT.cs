/*
 * Wraps one value of any type as event arguments, changeable after construction.
 */
using System;

namespace ModuleShared
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T Data) => this.Data = Data;

        public T Data { get; set; }
    }
}
