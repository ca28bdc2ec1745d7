/*
 * Computes the CRC-32 of a stream from its current position to its end.
 */
namespace LocalFileBackupPlugin;

public static class Crc32
{
    public static uint Compute(Stream stream)
    {
        var crc = new System.IO.Hashing.Crc32();
        crc.Append(stream);
        return crc.GetCurrentHashAsUInt32();
    }
}
