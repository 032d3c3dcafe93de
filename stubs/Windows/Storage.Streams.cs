// Stand-in for the Windows Runtime (Windows.Storage.Streams and the buffer and stream extensions
// of System.Runtime.InteropServices.WindowsRuntime and System.IO), which this machine lacks: only
// the members that the project calls, over .NET streams.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public enum InputStreamOptions
    {
        Partial = 1,
    }

    public interface IInputStream : IDisposable
    {
        /// <summary>
        /// One receive of at most count bytes into the buffer from index 0; the buffer's Length
        /// becomes what was read, 0 at the end of the stream.
        /// </summary>
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream : IDisposable
    {
        Task<uint> WriteAsync(IBuffer buffer);
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly IOutputStream mStream;
        private readonly MemoryStream mPending = new MemoryStream();

        public DataWriter(IOutputStream outputStream)
        {
            mStream = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            mPending.Write(value, 0, value.Length);
        }

        /// <summary>
        /// Sends what was written since the last store in one write.
        /// </summary>
        public async Task<uint> StoreAsync()
        {
            byte[] pending = mPending.ToArray();
            mPending.SetLength(0);
            return await mStream.WriteAsync(pending.AsBuffer());
        }

        public void Dispose()
        {
            mStream.Dispose();
        }
    }

    public sealed class DataReader
    {
        private readonly IInputStream mStream;
        private readonly Queue<byte> mLoaded = new Queue<byte>();

        public DataReader(IInputStream inputStream)
        {
            mStream = inputStream;
        }

        public async Task<uint> LoadAsync(uint count)
        {
            IBuffer buffer = await mStream.ReadAsync(new byte[count].AsBuffer(), count, InputStreamOptions.Partial);
            foreach (byte b in buffer.ToArray())
                mLoaded.Enqueue(b);
            return buffer.Length;
        }

        public byte ReadByte()
        {
            return mLoaded.Dequeue();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>
    /// A buffer over a byte array: reads write into that same array.
    /// </summary>
    internal sealed class WindowsRuntimeBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal WindowsRuntimeBuffer(byte[] bytes)
        {
            Bytes = bytes;
            Length = (uint)bytes.Length;
        }

        public uint Length { get; internal set; }
    }

    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new WindowsRuntimeBuffer(source);
        }

        public static void CopyTo(this byte[] source, int sourceIndex, IBuffer destination, uint destinationIndex, int count)
        {
            Array.Copy(source, sourceIndex, ((WindowsRuntimeBuffer)destination).Bytes, destinationIndex, count);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return ((WindowsRuntimeBuffer)source).Bytes.AsSpan(0, (int)source.Length).ToArray();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream)
        {
            return ((global::Windows.Networking.Sockets.SocketOutputStream)windowsRuntimeStream).Stream;
        }
    }
}
