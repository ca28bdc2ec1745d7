/*
 * Extension helpers for binary and text stream I/O: null-terminated UTF-8 strings and enum values
 * for BinaryWriter and BinaryReader, whole-stream text reads, and two ways to copy one stream into
 * another.
 */
using System.Text;

namespace ModuleShared;

public static class StreamExtensions
{
    public static void WriteUTF8NT(this BinaryWriter bw, string s)
    {
        bw.Write(Encoding.UTF8.GetBytes(s));
        // NULL Terminate
        bw.Write((byte)0);
    }
    /// <summary>
    /// Reads bytes until a zero byte and decodes them as UTF-8, which pairs with WriteUTF8NT. A
    /// string holding a zero character reads back cut off at that character.
    /// </summary>
    public static string ReadUTF8NT(this BinaryReader br)
    {
        var Buffer = new List<byte>();
        byte Character;
        do
        {
            Character = br.ReadByte();
            if (Character != 0)
            {
                Buffer.Add(Character);
            }
        }
        while (Character != 0);

        return Encoding.UTF8.GetString(Buffer.ToArray());
    }

    /// <summary>
    /// Looks up the BinaryWriter.Write overload for the enum's underlying type by reflection, so
    /// the value is written at that type's width; an enum backed by byte writes one byte.
    /// </summary>
    public static void Write(this BinaryWriter bw, Enum e)
    {
        var t = Enum.GetUnderlyingType(e.GetType());
        var cast = Convert.ChangeType(e, t);
        var m = bw.GetType().GetMethod("Write", [t]) ?? throw new ArgumentException(message: "Couldn't find a suitable type to write using.", paramName: nameof(e));
        _ = m.Invoke(bw, [cast]);
    }

    /// <summary>
    /// The StreamReader is disposed on return and by default closes source with it, so the stream
    /// cannot be used afterwards.
    /// </summary>
    public static string ReadToEnd(this Stream source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source), "Source stream can not be null");
        }

        using StreamReader reader = new(source);
        return reader.ReadToEnd();
    }

    public static async Task<string> ReadToEndAsync(this Stream source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source), "Source stream can not be null");
        }

        using StreamReader reader = new(source);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// The BufferedStream fills from source in blocks of bufferSize * bufferScale bytes (262144
    /// with the defaults), while CopyTo moves bufferSize bytes per step. Disposing the
    /// BufferedStream also disposes source.
    /// </summary>
    public static void BufferedCopyTo(this Stream source, Stream destination, int bufferSize = 65536, int bufferScale = 4)
    {
        using var bufferedStream = new BufferedStream(source, bufferSize * bufferScale);
        bufferedStream.CopyTo(destination, bufferSize);
    }

    public static void CopyToDoubleBuffered(this Stream source, Stream destination, int bufferSize = 65536)
    {
        byte[] buffer1 = new byte[bufferSize];
        byte[] buffer2 = new byte[bufferSize];

        var buffer = buffer1;
        byte[] writeBuffer;

        var readAsync = 0;
        var read = source.Read(buffer, 0, bufferSize);

        var bytesCopied = read;

        var useBuffer1 = false;

        do
        {
            // useBuffer1 names the buffer being filled on this pass. The first pass writes
            // buffer1, which holds the initial read, while filling buffer2. read counts bytes in
            // buffer1 and readAsync counts bytes in buffer2, so bytesCopied matches the buffer
            // written next.
            buffer = useBuffer1 ? buffer1 : buffer2;
            writeBuffer = useBuffer1 ? buffer2 : buffer1;

            var write = destination.WriteAsync(writeBuffer, 0, bytesCopied);
            Task<int> bytesReadAsync;

            if (bytesCopied > 0)
            {
                bytesReadAsync = source.ReadAsync(buffer, 0, bufferSize);
                Task.WaitAll(
                [
                    bytesReadAsync, write,
                ]);

                if (useBuffer1)
                {
                    read = bytesReadAsync.Result;
                }
                else
                {
                    readAsync = bytesReadAsync.Result;
                }
            }
            else
            {
                // Reached only when the initial read returns zero; the zero-length write is
                // awaited and the loop then ends.
                Task.WaitAll(
                [
                    write,
                ]);
                read = readAsync = 0;
            }

            bytesCopied = useBuffer1 ? read : readAsync;
            useBuffer1 = !useBuffer1;

        } while (bytesCopied > 0);
    }
}
