/*
 * Describes the host CPU through socket, per-socket core and thread counts plus vendor and model
 * strings, with value equality over the counts and the model name.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    [Serializable]
    public struct ProcessorInfo : IEquatable<ProcessorInfo>
    {
        public int Sockets = 0;
        public int Cores = 0;
        public int Threads = 0;
        public string Vendor = string.Empty;
        public string ModelName = string.Empty;

        public static ProcessorInfo Empty { get; } = new ProcessorInfo();

        /// <summary>
        /// This constructor sets empty strings, but default(ProcessorInfo) and new array elements
        /// skip it and have null Vendor and ModelName.
        /// </summary>
        public ProcessorInfo()
        {
            Sockets = 0;
            Cores = 0;
            Threads = 0;
            Vendor = string.Empty;
            ModelName = string.Empty;
        }

        /// <summary>
        /// The counts are per socket and are multiplied by Sockets, so 2 sockets with 8 cores each
        /// give 16.
        /// </summary>
        public int TotalCores => Sockets * Cores;

        public int TotalThreads => Sockets * Threads;

        public override bool Equals(object obj)
        {
            return obj is ProcessorInfo i && Equals(i);
        }

        /// <summary>
        /// Vendor is not compared, and GetHashCode also leaves it out.
        /// </summary>
        public bool Equals(ProcessorInfo other) => Sockets == other.Sockets && Cores == other.Cores && Threads == other.Threads && ModelName == other.ModelName;

        public override int GetHashCode()
        {
            var hashCode = -663480221;
            hashCode = hashCode * -1521134295 + Sockets.GetHashCode();
            hashCode = hashCode * -1521134295 + Cores.GetHashCode();
            hashCode = hashCode * -1521134295 + Threads.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ModelName);
            return hashCode;
        }

        public static bool operator ==(ProcessorInfo left, ProcessorInfo right) => left.Equals(right);

        public static bool operator !=(ProcessorInfo left, ProcessorInfo right) => !(left == right);
    }
}
