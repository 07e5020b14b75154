/*
 * Opens a TCP connection to a host and port and runs the ClientProtocol handshake. It then
 * exchanges frames made of an 8-byte header followed by the data, which is AES-encrypted when
 * EnableSecurity was set. Sending and receiving each have their own semaphore, so one send and one
 * receive may run at the same time, while two sends, or two receives, wait for each other.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Loopback
{
    class LoopbackClientSocket : ClientProtocol
    {
        string _hostname = string.Empty;
        string _port = string.Empty;
        SemaphoreSlim _writeSemaphoreSlim = new SemaphoreSlim(1);
        SemaphoreSlim _readSemaphoreSlim = new SemaphoreSlim(1);

        public LoopbackClientSocket(string ipAddr, int port)
        {
            _hostname = ipAddr;
            _port = port.ToString();
        }

        public async Task<bool> Connect()
        {
            bool ret = false;

            // With an empty host or port no socket is created and false is returned.
            if (!String.IsNullOrEmpty(_hostname) && !string.IsNullOrEmpty(_port))
            {
                var client = new StreamSocket();
                CancellationTokenSource cancellationToken = new CancellationTokenSource();
                try
                {
                    // When ConnectTimeout milliseconds pass, the connect task is cancelled and the
                    // exception is swallowed below.
                    cancellationToken.CancelAfter(ConnectTimeout);

                    await client.ConnectAsync(new HostName(_hostname), _port).AsTask(cancellationToken.Token).ConfigureAwait(false);
                    SetSocket(client);

                    // The connection counts only if authentication and the options step both
                    // succeed.
                    ret = await base.Init().ConfigureAwait(false);
                }
                catch (Exception)
                { }

                cancellationToken.Dispose();
                // Any failure, including a timeout or a rejected handshake, disposes the new
                // socket.
                if (!ret)
                {
                    client.Dispose();
                }
            }

            return ret;
        }

        public override void Close()
        {
            base.Close();
        }

        public async Task<bool> SendAsync(byte[] buffer, IProgress<double> progress = null)
        {
            bool ret = false;

            // Encrypted and prepare buffer.
            byte[] internalBuffer = EnableSecurity && buffer != null ? _security.AESEncrypt(buffer) : buffer;
            // Encryption runs before the semaphore and outside the try, so an exception from
            // AESEncrypt reaches the caller instead of returning false. A null buffer sends a
            // header announcing 0 bytes.
            int bufferLength = 0;

            if (internalBuffer != null)
                bufferLength = internalBuffer.Length;

            LoopbackClientHeader hd = new LoopbackClientHeader(HEADER_SIGNATURE, HEADER_VERSION, bufferLength);

            // Holding the write semaphore keeps the header and all blocks of one frame together
            // when several sends overlap.
            await _writeSemaphoreSlim.WaitAsync().ConfigureAwait(false);

            try
            {
                byte[] header = hd.Serialize();
                await WriteAsync(header, 0, header.Length).ConfigureAwait(false);

                // Send data in blocks.
                if (internalBuffer != null)
                {
                    int sentBytes = 0;

                    while (sentBytes < bufferLength)
                    {
                        // Each write is at most PacketBlockSize bytes. A 2,621,440-byte buffer
                        // with 1 MB blocks goes out in three writes and reports progress 0.4, 0.8
                        // and 1.0.
                        int sendSize = (bufferLength - sentBytes) < PacketBlockSize ? (bufferLength - sentBytes) : PacketBlockSize;

                        await WriteAsync(internalBuffer, sentBytes, sendSize).ConfigureAwait(false);
                        sentBytes += sendSize;

                        if (progress != null)
                        {
                            double p = (double)sentBytes / bufferLength;
                            progress.Report(Math.Round(p, 4));
                        }
                    }
                }

                ret = true;
            }
            catch (Exception)
            { }

            // Reached on both paths because the catch takes every exception, so the semaphore is
            // released after each send.
            _writeSemaphoreSlim.Release();

            return ret;
        }

        public async Task<byte[]> ReceiveAsync()
        {
            // Read
            byte[] buffer = null;
            // The read semaphore keeps one frame's header and body from being split between
            // overlapping receives.
            await _readSemaphoreSlim.WaitAsync().ConfigureAwait(false);

            try
            {
                // Get header format
                byte[] header = new byte[8];

                await ReadAsync(header, 8).ConfigureAwait(false);

                // Only the first header's signature and version are checked.
                if (header[0] != HEADER_SIGNATURE)
                    throw new InvalidProtocolException("Invalid signature");

                if (header[1] != HEADER_VERSION)
                    throw new InvalidProtocolException("Invalid version");

                // Headers of type 172 are echo frames. Each one is consumed as 8 header bytes
                // only, and then the next header is read.
                while (header[2] == HEADER_ECHO)
                {
                    // Skip echo messages
                    Array.Clear(header, 0, 8);
                    await ReadAsync(header, 8).ConfigureAwait(false);
                }

                // The data length is taken from bytes 4–7 as a UInt32; a length of 0 reads
                // nothing.
                UInt32 bufferSize = BitConverter.ToUInt32(header, 4);
                buffer = new byte[bufferSize];
                await ReadAsync(buffer, bufferSize).ConfigureAwait(false);

                // Decrypt buffer
                if (this.EnableSecurity)
                    buffer = _security.AESDecrypt(buffer);
            }
            catch (Exception)
            {
                // Any failure, including InvalidProtocolException and a closed connection, makes
                // the result null.
                buffer = null;
            }

            _readSemaphoreSlim.Release();

            return buffer;
        }
    }

    /// <summary>
    /// Thrown for a malformed frame header; ReceiveAsync catches it, so its callers only see null.
    /// </summary>
    public class InvalidProtocolException : Exception
    {
        public InvalidProtocolException() : base()
        {
            
        }

        public InvalidProtocolException(string message) : base(message)
        {
            
        }

        public InvalidProtocolException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
