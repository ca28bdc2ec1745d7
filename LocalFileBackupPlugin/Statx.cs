/*
 * Lays out the record that the Linux statx call fills, for reading file metadata through interop;
 * Size = 256 leaves room for the whole kernel record, which is larger than the fields listed here.
 */
using System.Runtime.InteropServices;

namespace LocalFileBackupPlugin;

/// <summary>
/// Linux struct statx as the kernel fills it: 256 bytes, whatever fields are asked for.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 256)]
public struct Statx
{
    public uint Mask;
    public uint BlockSize;
    public ulong Attributes;
    public uint HardLinks;
    public uint Uid;
    public uint Gid;
    public ushort Mode;
    /// <summary>
    /// Padding that puts Inode at byte 32, where the kernel writes it.
    /// </summary>
    private ushort Spare0;
    public ulong Inode;
    public ulong Size;
    public ulong Blocks;
    public ulong AttributesMask;
    public StatxTimeStamp AccessTime;
    public StatxTimeStamp CreationTime;
    public StatxTimeStamp StatusChangeTime;
    public StatxTimeStamp LastModificationTime;
    public uint RDevMajor;
    public uint RDevMinor;
    public uint DevMajor;
    public uint DevMinor;
    public ulong MountId;
    public uint DirectIOMemoryAlignment;
    public uint DirectIOOffsetAlignment;
}
