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

            var header = new global::Loopback.LoopbackClientHeader((Byte)250, 
                (Byte)1, bufferLength);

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
                        int sendSize = bufferLength - sentBytes < PacketBlockSize ? bufferLength - sentBytes : PacketBlockSize;
                        await WriteAsync(internalBuffer, sentBytes, sendSize).ConfigureAwait(false);

                        sentBytes += sendSize;
                        if (progress != null)
                        {
                            double ratio = (double)sentBytes / (double)bufferLength;
                            progress.Report(Math.Round(ratio, 4));
                        }
                    }
                }
                ret = true;
            }
            catch (Exception e)
            {

            }

            _writeSemaphoreSlim.Release();
            return ret;
        }

        public async Task<byte[]> ReceiveAsync()
        {
            byte[] buffer = null;

            await _readSemaphoreSlim.WaitAsync().ConfigureAwait(false);
            try
            {
                byte[] eightByteBuf = new byte[8];

                await ReadAsync(eightByteBuf, 8).ConfigureAwait(false);
                if (eightByteBuf[0] != 250)
                {
                    throw new global::Loopback.InvalidProtocolException("Invalid signature");
                }

                if (eightByteBuf[1] != 1)
                {
                    throw new global::Loopback.InvalidProtocolException("Invalid version");
                }
                while (eightByteBuf[2] == 172)
                {
                    // drop ping;
                    System.Array.Clear(eightByteBuf, 0, 8);
                    await ReadAsync(eightByteBuf, 8).ConfigureAwait(false);
                }

                UInt32 dataLength = BitConverter.ToUInt32(eightByteBuf, 4);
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
                    buffer = _security.AESDecrypt(buffer);
                }
            }
            catch (Exception e)
            {
                buffer = null;
            }

            _readSemaphoreSlim.Release();

            return buffer;
        }

    }
}
