// Stand-in for the Windows 10 Bluetooth API (Windows.Storage.Streams and the buffer extensions):
// byte buffers and the socket's reader and writer.
using System.Threading.Channels;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        public ArrayBuffer(byte[] bytes) => Bytes = bytes;
        public byte[] Bytes { get; }
        public uint Length => (uint)Bytes.Length;
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
    }

    public interface IInputStream
    {
        /// <summary>Waits for bytes; an empty result means the stream has ended.</summary>
        Task<byte[]> ReadAsync();
    }

    public interface IOutputStream
    {
        Task<uint> WriteAsync(byte[] bytes);
    }

    /// <summary>One direction of a socket: what one side writes, the other reads in order.</summary>
    internal sealed class ByteStream : IInputStream
    {
        private readonly Channel<byte[]> _channel = Channel.CreateUnbounded<byte[]>();

        public void Write(byte[] bytes) => _channel.Writer.TryWrite(bytes);

        public void Close() => _channel.Writer.TryComplete();

        public async Task<byte[]> ReadAsync()
        {
            return await _channel.Reader.WaitToReadAsync() && _channel.Reader.TryRead(out var bytes) ? bytes : [];
        }
    }

    public sealed class DataReader
    {
        private readonly IInputStream _stream;
        private readonly List<byte> _loaded = new();

        public DataReader(IInputStream inputStream) => _stream = inputStream;

        public InputStreamOptions InputStreamOptions { get; set; }

        public uint UnconsumedBufferLength => (uint)_loaded.Count;

        /// <summary>Completes as soon as bytes arrive, so it may load fewer than asked for.</summary>
        public async Task<uint> LoadAsync(uint count)
        {
            var bytes = await _stream.ReadAsync().ConfigureAwait(false);
            _loaded.AddRange(bytes);
            return (uint)bytes.Length;
        }

        public IBuffer ReadBuffer(uint length)
        {
            var bytes = _loaded.Take((int)length).ToArray();
            _loaded.RemoveRange(0, bytes.Length);
            return new ArrayBuffer(bytes);
        }
    }

    public sealed class DataWriter
    {
        private readonly IOutputStream _stream;
        private readonly List<byte> _pending = new();

        public DataWriter(IOutputStream outputStream) => _stream = outputStream;

        public void WriteBytes(byte[] value) => _pending.AddRange(value);

        public Task<uint> StoreAsync()
        {
            var bytes = _pending.ToArray();
            _pending.Clear();
            return _stream.WriteAsync(bytes);
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source.ToArray());

        public static byte[] ToArray(this IBuffer source) => ((ArrayBuffer)source).Bytes.ToArray();
    }
}
