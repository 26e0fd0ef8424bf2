/*
 * Reassembles length-prefixed IPC frames from a byte stream in which one read may hold part of a
 * frame or several frames. Append copies each chunk after any leftover bytes and calls
 * TryReadFrame from the buffer start until a frame is incomplete. It collects the bodies of normal
 * messages, consumes control messages without output, and shifts the unconsumed tail to the front
 * for the next call. Malformed headers throw InvalidDataException, and the buffered total is
 * capped.
 */
using System.Buffers.Binary;
using System.IO;

namespace RenroRix.Interop;

internal sealed class BratelixPcHostIpcFrameDecoder
{
    private const int InitialBufferCapacity = 4 * 1024;
    private const int MaxIpcFrameLength = 135176;
    /// <summary>
    /// Limit on leftover plus incoming bytes: Append throws before copying past it, and
    /// EnsureCapacity never grows beyond it.
    /// </summary>
    private const int MaxBufferedLength = 270352;

    private byte[] _buffer = new byte[InitialBufferCapacity];
    private int _count;

    /// <summary>
    /// Returns the bodies this chunk completes, in arrival order, possibly none. Example: 3
    /// leftover bytes plus 20 new ones that hold one 15-byte frame leave offset at 15, so the last
    /// 8 bytes move to index 0 and _count becomes 8.
    /// </summary>
    internal IReadOnlyList<byte[]> Append(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return Array.Empty<byte[]>();
        }

        var requiredLength = checked(_count + data.Length);
        if (requiredLength > MaxBufferedLength)
        {
            throw new InvalidDataException($"BratelixPcHost IPC3 buffered data is too large: {requiredLength}");
        }

        EnsureCapacity(requiredLength);
        data.CopyTo(_buffer.AsSpan(_count));
        _count = requiredLength;

        List<byte[]>? frames = null;
        var offset = 0;
        while (TryReadFrame(offset, out var frameLength, out var body))
        {
            offset += frameLength;
            if (body is not null)
            {
                frames ??= [];
                frames.Add(body);
            }
        }

        if (offset > 0)
        {
            var remaining = _count - offset;
            if (remaining > 0)
            {
                _buffer.AsSpan(offset, remaining).CopyTo(_buffer);
            }

            _count = remaining;
        }

        return frames ?? [];
    }

    /// <summary>
    /// Reads byte 0 as message type, byte 1 as version, bytes 2-3 as a little-endian group id
    /// length, then the group id, a little-endian uint32 body length, and the body at
    /// fixedHeaderLength. With a group id length of 3, the body length is read at offset 7. Returns
    /// false with frameLength 0 while bytes are missing.
    /// </summary>
    private bool TryReadFrame(int offset, out int frameLength, out byte[]? body)
    {
        frameLength = 0;
        body = null;

        var available = _count - offset;
        if (available < 4)
        {
            return false;
        }

        var frame = _buffer.AsSpan(offset, available);
        var messageType = frame[0];
        var version = frame[1];
        if (version != BratelixPcHostPopupProtocol.IpcVersion1)
        {
            throw new InvalidDataException($"Unsupported BratelixPcHost IPC version: {version}");
        }

        if (messageType != BratelixPcHostPopupProtocol.IpcNormalMessageType &&
            messageType != BratelixPcHostPopupProtocol.IpcControlMessageType)
        {
            throw new InvalidDataException($"Unsupported BratelixPcHost IPC message type: {messageType}");
        }

        var groupIdLength = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(2, 2));
        if (groupIdLength > BratelixPcHostPopupProtocol.MaxIpcGroupIdLength)
        {
            throw new InvalidDataException($"BratelixPcHost IPC group id is too large: {groupIdLength}");
        }

        var fixedHeaderLength = checked(BratelixPcHostPopupProtocol.IpcVersion1FixedHeaderSize + groupIdLength);
        if (available < fixedHeaderLength)
        {
            return false;
        }

        var bodyLengthOffset = checked(4 + groupIdLength);
        var bodyLength = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(bodyLengthOffset, sizeof(uint)));
        if (bodyLength > BratelixPcHostPopupProtocol.MaxIpcBodyLength)
        {
            throw new InvalidDataException($"BratelixPcHost IPC body is too large: {bodyLength}");
        }

        frameLength = checked(fixedHeaderLength + (int)bodyLength);
        if (available < frameLength)
        {
            frameLength = 0;
            return false;
        }

        // Control frames still return true so their bytes are consumed, but they leave body null.
        if (messageType == BratelixPcHostPopupProtocol.IpcNormalMessageType)
        {
            body = frame.Slice(fixedHeaderLength, (int)bodyLength).ToArray();
        }

        return true;
    }

    private void EnsureCapacity(int requiredLength)
    {
        if (_buffer.Length >= requiredLength)
        {
            return;
        }

        var newLength = _buffer.Length;
        // Doubles up to the cap. The loop ends because Append has already rejected larger lengths.
        // Example: 4096 with 9000 required becomes 8192, then 16384.
        while (newLength < requiredLength)
        {
            newLength = Math.Min(checked(newLength * 2), MaxBufferedLength);
        }

        Array.Resize(ref _buffer, newLength);
    }
}
