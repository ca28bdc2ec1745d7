/*
 * Wraps a stream and limits read and write throughput to a number of bytes per second, passing
 * seeking, length, flushing and disposal straight to the wrapped stream. Reads and writes each
 * keep their own one-second window made of a start time and a byte count. If a request would push
 * the count past the limit, it first waits out the rest of the second and then starts a fresh
 * window. The synchronous overloads share Throttle and block the thread, while ReadAsync and
 * WriteAsync repeat the same steps using Task.Delay.
 */
namespace ModuleShared;

public class ThrottledStream : Stream
{
    private readonly Stream _baseStream;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly int _readBytesPerSecond;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly int _writeBytesPerSecond;

    /// <summary>
    /// Bytes moved in the current window. Reads add the count actually returned; writes add the
    /// full buffer length.
    /// </summary>
    private long _readBytesThisInterval = 0;
    private long _writeBytesThisInterval = 0;

    private DateTime _readIntervalStart;
    private DateTime _writeIntervalStart;

    /// <summary>
    /// A limit of zero or less leaves that direction unthrottled. The wrapped stream is owned, so
    /// disposing this one disposes it.
    /// </summary>
    public ThrottledStream(Stream baseStream, int readBytesPerSec, int writeBytesPerSec)
    {
        _readBytesPerSecond = readBytesPerSec;
        _writeBytesPerSecond = writeBytesPerSec;
        _baseStream = baseStream ?? throw new ArgumentNullException(nameof(baseStream));
        _readIntervalStart = DateTime.UtcNow;
        _writeIntervalStart = DateTime.UtcNow;
    }

    public override bool CanRead => _baseStream.CanRead;
    public override bool CanSeek => _baseStream.CanSeek;
    public override bool CanWrite => _baseStream.CanWrite;
    public override long Length => _baseStream.Length;

    public override void Flush() => _baseStream.Flush();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_readBytesPerSecond > 0)
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - _readIntervalStart).TotalSeconds;
            if (elapsed >= 1)
            {
                _readIntervalStart = now;
                _readBytesThisInterval = 0;
            }

            // With a limit of 1000, 600 bytes already read and 0.3 seconds elapsed, a 500-byte
            // request waits 0.7 seconds and then counts from zero in a new window. A single
            // request larger than the limit still waits once and is then passed through whole.
            if (_readBytesThisInterval + buffer.Length > _readBytesPerSecond)
            {
                var waitTime = 1 - elapsed;
                // If at least one second had elapsed, the window was just reset and waitTime is
                // not positive, so no delay happens.
                if (waitTime > 0) await Task.Delay((int)(waitTime * 1000), cancellationToken);
                _readIntervalStart = DateTime.UtcNow;
                _readBytesThisInterval = 0;
            }
        }

        var bytesRead = await _baseStream.ReadAsync(buffer, cancellationToken);
        _readBytesThisInterval += bytesRead;
        return bytesRead;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_writeBytesPerSecond > 0)
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - _writeIntervalStart).TotalSeconds;
            if (elapsed >= 1)
            {
                _writeIntervalStart = now;
                _writeBytesThisInterval = 0;
            }

            if (_writeBytesThisInterval + buffer.Length > _writeBytesPerSecond)
            {
                var waitTime = 1 - elapsed;
                if (waitTime > 0) await Task.Delay((int)(waitTime * 1000), cancellationToken);
                _writeIntervalStart = DateTime.UtcNow;
                _writeBytesThisInterval = 0;
            }
        }

        await _baseStream.WriteAsync(buffer, cancellationToken);
        _writeBytesThisInterval += buffer.Length;
    }

    /// <summary>
    /// Used by the synchronous Read and Write overloads. The window start and count are passed by
    /// reference, so one body updates either direction. Waiting blocks the calling thread with
    /// Thread.Sleep.
    /// </summary>
    private static void Throttle(ref DateTime intervalStart, ref long bytesThisInterval, int bytesPerSec, int count)
    {
        if (bytesPerSec <= 0) return; // unlimited

        var now = DateTime.UtcNow;
        var elapsed = (now - intervalStart).TotalSeconds;
        if (elapsed >= 1)
        {
            intervalStart = now;
            bytesThisInterval = 0;
        }

        if (bytesThisInterval + count > bytesPerSec)
        {
            var waitTime = 1 - elapsed;
            if (waitTime > 0) Thread.Sleep((int)(waitTime * 1000));
            intervalStart = DateTime.UtcNow;
            bytesThisInterval = 0;
        }
    }
    // required Stream members
    public override long Position
    {
        get => _baseStream.Position;
        set => _baseStream.Position = value;
    }
    public override long Seek(long offset, SeekOrigin origin) => _baseStream.Seek(offset, origin);
    public override void SetLength(long value) => _baseStream.SetLength(value);


    /// <summary>
    /// Disposes the wrapped stream only when called from Dispose, not from a finalizer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _baseStream.Dispose();
        }
        base.Dispose(disposing);
    }

    public override int Read(Span<byte> buffer)
    {
        Throttle(ref _readIntervalStart, ref _readBytesThisInterval, _readBytesPerSecond, buffer.Length);
        var bytesRead = _baseStream.Read(buffer);
        // Counts the bytes actually read, which may be fewer than requested, while the throttle
        // decision used the requested length.
        _readBytesThisInterval += bytesRead;
        return bytesRead;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The range is checked before throttling, so an invalid call throws without sleeping
        // first.
        if (offset < 0 || count < 0 || offset + count > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(buffer), "Offset + Count is outside of the range of the buffer length.");

        Throttle(ref _readIntervalStart, ref _readBytesThisInterval, _readBytesPerSecond, count);
        var bytesRead = _baseStream.Read(buffer, offset, count);
        _readBytesThisInterval += bytesRead;
        return bytesRead;
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Throttle(ref _writeIntervalStart, ref _writeBytesThisInterval, _writeBytesPerSecond, buffer.Length);
        _baseStream.Write(buffer);
        _writeBytesThisInterval += buffer.Length;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset + count > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(buffer), "Offset + Count is outside of the range of the buffer length.");

        Throttle(ref _writeIntervalStart, ref _writeBytesThisInterval, _writeBytesPerSecond, count);
        _baseStream.Write(buffer, offset, count);
        _writeBytesThisInterval += count;
    }
}
