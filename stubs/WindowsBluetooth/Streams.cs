// Stand-in for Windows.Storage.Streams: buffers are plain byte arrays.
namespace Windows.Storage.Streams;

public interface IBuffer { }

internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;
}

public sealed class DataWriter : IDisposable
{
    private readonly List<byte> _bytes = new();

    public void WriteBytes(byte[] value) => _bytes.AddRange(value);

    public IBuffer DetachBuffer()
    {
        var buffer = new ByteBuffer(_bytes.ToArray());
        _bytes.Clear();
        return buffer;
    }

    public void Dispose() { }
}

public sealed class DataReader : IDisposable
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes) => _bytes = bytes;

    public uint UnconsumedBufferLength => (uint)(_bytes.Length - _position);

    /// <summary>
    /// Only buffers made by this stub's DataWriter or notifications can be read; any other IBuffer
    /// fails the cast.
    /// </summary>
    public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

    public void ReadBytes(byte[] value)
    {
        Array.Copy(_bytes, _position, value, 0, value.Length);
        _position += value.Length;
    }

    public void Dispose() { }
}
