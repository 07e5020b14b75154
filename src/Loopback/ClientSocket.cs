/*
 * Wraps a Windows StreamSocket with a DataWriter and a DataReader so subclasses can send and
 * receive exact byte counts. SetSocket attaches a connected socket and must run before any
 * WriteAsync or ReadAsync. Dispose and Close release the writer, reader and socket and set them to
 * null, which also makes IsConnected false.
 */
using System;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Loopback
{
    class ClientSocket : IDisposable
    {
        /// <summary>
        /// The largest slice LoopbackClientSocket.SendAsync writes at once.
        /// </summary>
        int _packetBlockSize = 1024 * 1024; //1MB
        int _sendTimeout = 30000; // 30 seconds
        int _receiveTimeout = 30000; //30 seconds
        /// <summary>
        /// In milliseconds; LoopbackClientSocket passes it to CancelAfter while connecting.
        /// </summary>
        int _connectTimeout = 5000; // 5 seconds

        StreamSocket _tcpClient;
        DataWriter _writer;
        DataReader _reader;
        bool _disposed = false;

        public bool IsConnected {
            // Only tells whether a socket is attached, not whether the remote side is still there.
            get { return _tcpClient != null; }
        }

        protected int PacketBlockSize {
            get { return _packetBlockSize; }
            set
            {
                if (_packetBlockSize != value)
                {
                    _packetBlockSize = value;
                }
            }
        }

        protected int SendTimeout {
            get { return _sendTimeout; }
            set
            {
                if (_sendTimeout != value)
                {
                    _sendTimeout = value;
                }
            }
        }

        protected int ReceiveTimeout {
            get { return _receiveTimeout; }
            set
            {
                if (_receiveTimeout != value)
                {
                    _receiveTimeout = value;
                }
            } 
        }

        public int ConnectTimeout {
            get { return _connectTimeout; }
            set
            {
                if (_connectTimeout != value)
                {
                    _connectTimeout = value;
                }
            }
        }

        public ClientSocket()
        {

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once; later calls do nothing. From the finalizer (disposing false) the managed
        /// objects are left alone and only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_writer != null)
                    {
                        _writer.Dispose();
                        _writer = null;
                    }

                    if (_reader != null)
                    {
                        _reader.Dispose();
                        _reader = null;
                    }

                    if (_tcpClient != null)
                    {
                        _tcpClient.Dispose();
                        _tcpClient = null;
                    }
                }

                _disposed = true;
            }
        }

        ~ClientSocket()
        {
            Dispose(false);
        }

        public virtual void Close()
        {
            Dispose(true);
        }

        protected void SetSocket(StreamSocket client)
        {
            _tcpClient = client;

            _writer = new DataWriter(_tcpClient.OutputStream);
            _reader = new DataReader(_tcpClient.InputStream);
            // With InputStreamOptions.None, LoadAsync waits until the full requested count is
            // available or the stream ends.
            _reader.InputStreamOptions = InputStreamOptions.None;
        }

        protected async Task WriteAsync(byte[] buffer)
        {
            _writer.WriteBytes(buffer);
            // StoreAsync pushes the buffered bytes to the socket's output stream; without it
            // nothing is sent.
            await _writer.StoreAsync();
        }

        protected async Task WriteAsync(byte[] buffer, int offset, int size)
        {
            // WriteBytes takes a whole array, so the requested slice is copied first. For example,
            // offset 1048576 and size 524288 send the second part of a 1.5 MB buffer.
            byte[] data = new byte[size];
            Buffer.BlockCopy(buffer, offset, data, 0, size);

            _writer.WriteBytes(data);
            await _writer.StoreAsync();
        }

        protected async Task<UInt32> ReadAsync(byte[] buffer, UInt32 size)
        {
            UInt32 read = 0;

            while (read < size)
            {
                // Asks only for the bytes still missing, so the loop ends once size bytes are
                // buffered.
                UInt32 sz = await _reader.LoadAsync(size - read);

                // Zero bytes loaded means the remote side closed the stream.
                if (sz == 0)
                    throw new Exception("Connection is closed.");

                read += sz;
            }

            // ReadBytes fills the whole array from the loaded bytes, so callers pass an array
            // whose length equals size.
            _reader.ReadBytes(buffer);

            return read;
        }

    }
}
