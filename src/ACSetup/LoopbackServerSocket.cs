/*
 * Server side of a framed loopback socket protocol, built on the ServerProtocol base, which
 * supplies the socket, the handshake checks, the raw reads and writes, the optional AES layer and
 * the header constants. A message is a header followed by a payload that is sent and read in
 * chunks of at most PacketBlockSize bytes. Two semaphores serialize writers and readers
 * separately, so a send and a receive can overlap but two sends cannot interleave their chunks.
 * Both transfer methods report failure by returning false or null rather than throwing.
 */
using System;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using System.Threading;

using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.IO.Ports;

namespace ACSetup
{
    internal class LoopbackServerSocket : global::Loopback.ServerProtocol
    {
        SemaphoreSlim _writeSemaphoreSlim = new SemaphoreSlim(1);
        SemaphoreSlim _readSemaphoreSlim = new SemaphoreSlim(1);

        public LoopbackServerSocket()
            : base()
        {

        }

        public override void Close()
        {
            base.Close();
        }

        /// <summary>
        /// Hands the accepted socket to the base class, which the handshake and transfer methods
        /// then read and write through.
        /// </summary>
        public void SetServerSocket(Windows.Networking.Sockets.StreamSocket client)
        {
            base.SetSocket(client);
        }

        public async Task<bool> ServerCHAPVerify()
        {
            return await CHAPVerify();
        }

        public async Task<bool> ServerCheckOptions()
        {
            return await CheckOptions();
        }

        /// <summary>
        /// Encrypts the payload when security is enabled, sends a header that carries the payload
        /// length, then writes the payload in blocks. A null buffer sends only a header with length
        /// 0. Returns false if any write throws.
        /// </summary>
        public async Task<bool> SendAsync(Byte[] buffer, IProgress<double> progress = null)
        {
            bool ret = false;

            byte[] internalBuffer = null;
            if (_enableSecurity && buffer != null)
            {
                internalBuffer = _security.AESEncrypt(buffer);
            }
            else
            {
                internalBuffer = buffer;
            }

            int bufferLength = 0;
            if (internalBuffer != null)
            {
                bufferLength = internalBuffer.Length;
            }

            // The length here is the length after encryption, because the receiver reads that many
            // bytes before decrypting.
            var header = new global::Loopback.LoopbackClientHeader(HEADER_SIGNATURE, 
                HEADER_VERSION, bufferLength);

            await _writeSemaphoreSlim.WaitAsync().ConfigureAwait(false);
            try
            {
                var sendHeader = header.Serialize();
                await WriteAsync(sendHeader, 0, sendHeader.Length).ConfigureAwait(false);

                if (internalBuffer != null)
                {
                    int sentBytes = 0;
                    while (sentBytes < bufferLength)
                    {
                        // Example: a 10000-byte payload with a block size of 4096 goes out as
                        // chunks of 4096, 4096 and 1808 bytes, and reports progress of 0.4096,
                        // 0.8192 and 1.
                        int sendSize = bufferLength - sentBytes < PacketBlockSize ? bufferLength - sentBytes : PacketBlockSize;
                        await WriteAsync(internalBuffer, sentBytes, sendSize).ConfigureAwait(false);

                        sentBytes += sendSize;
                        if (progress != null)
                        {
                            double ratio = (double)sentBytes / bufferLength;
                            progress.Report(Math.Round(ratio, 4));
                        }
                    }
                }
                ret = true;
            }
            catch (Exception e)
            {

            }

            // Released after the catch, so a failed send does not leave the write semaphore held.
            _writeSemaphoreSlim.Release();
            return ret;
        }

        /// <summary>
        /// Reads an 8-byte header. Byte 0 is the signature, byte 1 the version and byte 2 the echo
        /// marker; bytes 4 to 7 hold the payload length in machine byte order. Returns null on any
        /// error, including a bad signature or version.
        /// </summary>
        public async Task<byte[]> ReceiveAsync()
        {
            byte[] buffer = null;

            await _readSemaphoreSlim.WaitAsync().ConfigureAwait(false);
            try
            {
                byte[] header = new byte[8];

                await ReadAsync(header, 8).ConfigureAwait(false);
                if (header[0] != HEADER_SIGNATURE)
                {
                    throw new global::Loopback.InvalidProtocolException("Invalid signature");
                }

                if (header[1] != HEADER_VERSION)
                {
                    throw new global::Loopback.InvalidProtocolException("Invalid version");
                }
                // Each echo header is dropped and the next 8 bytes take its place, so a run of
                // pings is skipped entirely.
                while (header[2] == HEADER_ECHO)
                {
                    // drop ping;
                    System.Array.Clear(header, 0, 8);
                    await ReadAsync(header, 8).ConfigureAwait(false);
                }

                // A length of 0 skips the read loop and gives an empty array.
                UInt32 dataLength = BitConverter.ToUInt32(header, 4);
                uint blockSize = (uint)PacketBlockSize;
                using (var received = new System.IO.MemoryStream())
                {
                    uint remaining = dataLength;
                    while (remaining > 0)
                    {
                        uint readSize = remaining < blockSize ? remaining : blockSize;
                        byte[] block = new byte[readSize];
                        await ReadAsync(block, readSize).ConfigureAwait(false);
                        received.Write(block, 0, (int)readSize);
                        remaining -= readSize;
                    }
                    buffer = received.ToArray();
                }

                if (_enableSecurity)
                {
                    // The payload is decrypted only after it has been read in full, matching
                    // SendAsync, which encrypts before sending.
                    buffer = _security.AESDecrypt(buffer);
                }
            }
            catch (Exception e)
            {
                buffer = null;
            }

            // Released after the catch, so a failed read does not leave the read semaphore held.
            _readSemaphoreSlim.Release();

            return buffer;
        }

    }
}
