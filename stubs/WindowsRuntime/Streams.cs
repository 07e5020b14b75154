// Stands in for the Windows Runtime off Windows: buffers, and the data reader and writer on a socket's streams.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Empty here; Windows' IBuffer exposes Capacity and Length, which this stub leaves to the
    /// ToArray extension.
    /// </summary>
    public interface IBuffer
    {
    }

    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
    }

    public enum InputStreamOptions
    {
        None = 0,
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        internal ArrayBuffer(byte[] data)
        {
            Data = data;
        }

        internal byte[] Data { get; }
    }

    internal sealed class SocketStream : IInputStream, IOutputStream
    {
        internal SocketStream(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly Stream _stream;
        private readonly MemoryStream _pending = new MemoryStream();

        public DataWriter(IOutputStream outputStream)
        {
            _stream = ((SocketStream)outputStream).Stream;
        }

        public void WriteBytes(byte[] value)
        {
            _pending.Write(value, 0, value.Length);
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] data = _pending.ToArray();
            _pending.SetLength(0);
            return new AsyncOperation<uint>(StoreInternalAsync(data));
        }

        private async Task<uint> StoreInternalAsync(byte[] data)
        {
            await _stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
            return (uint)data.Length;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly Stream _stream;
        private byte[] _held = new byte[0];

        public DataReader(IInputStream inputStream)
        {
            _stream = ((SocketStream)inputStream).Stream;
        }

        /// <summary>
        /// Stored but never read: LoadAsync always waits for the full count or the end of the
        /// stream, as None does on Windows, and the Partial and ReadAhead options that Windows
        /// offers are absent.
        /// </summary>
        public InputStreamOptions InputStreamOptions { get; set; }

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return new AsyncOperation<uint>(LoadInternalAsync(count));
        }

        private async Task<uint> LoadInternalAsync(uint count)
        {
            byte[] loaded = new byte[count];
            int total = 0;

            while (total < count)
            {
                int read = await _stream.ReadAsync(loaded, total, (int)count - total).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }

            byte[] held = new byte[_held.Length + total];
            Array.Copy(_held, held, _held.Length);
            Array.Copy(loaded, 0, held, _held.Length, total);
            _held = held;

            return (uint)total;
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > _held.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Fewer bytes are loaded than requested.");
            }

            Array.Copy(_held, value, value.Length);
            byte[] rest = new byte[_held.Length - value.Length];
            Array.Copy(_held, value.Length, rest, 0, rest.Length);
            _held = rest;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ArrayBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ArrayBuffer)source).Data.Clone();
        }
    }
}
