using System.Runtime.InteropServices;

namespace LocalFileBackupPlugin;

internal static class NativeMethods
{
    internal const string LIBC = "libc";
    
    /// <summary>
    /// Calls Linux statx through libc. SetLastError lets errno be read from managed code after a
    /// failing call, and the path is marshalled as UTF-8.
    /// </summary>
    [DllImport(LIBC,
        EntryPoint = "statx",
        CharSet = CharSet.Ansi,
        SetLastError = true,
        CallingConvention = CallingConvention.Cdecl,
        ThrowOnUnmappableChar = true,
        BestFitMapping = false)]
    [return: MarshalAs(UnmanagedType.I4)]
    internal static extern int statx(
        int dirfd, [In, MarshalAs(UnmanagedType.LPUTF8Str)]
        string path,
        int flags,
        uint mask,
        out Statx data);
}

/// <summary>
/// StatxTimeStamp holds the seconds and the nanoseconds that represent the time of
/// the file event that we've requested (access, modified, etc...)
/// </summary>
public struct StatxTimeStamp
{
    //time_t tv_sec: The number of seconds before/after the Epoch
    public long Seconds;

    //uint tv_nsec: The number of nanoseconds after tv_sec
    public uint Nanoseconds;
}

[Flags]
internal enum LinuxFileMaskBits : short
{
    S_IEXEC = 64, // Owner has execute permission
    S_IXGRP = 8, // Group has execute permission
    S_IXOTH = 1, // Others (not in group) have execute permission
}
