/*
 * Represents the 8-byte header that precedes each data frame: signature, version, type, a reserved
 * byte and an Int32 length of the data that follows. It converts to and from bytes in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Loopback
{
    class LoopbackClientHeader : ISerializable
    {
        public byte Signature { get; private set; }
        public byte Version { get; private set; }
        public byte Type { get; private set; }
        public byte Reserved { get; private set; }
        public int NextBufferSize { get; private set; }

        public int HeaderSize {
            get { return 8; }
        }

        public LoopbackClientHeader()
        {

        }

        public LoopbackClientHeader(byte signature, byte version, int nextBufferSize)
        {
            Signature = signature;
            Version = version;
            Type = 0;
            NextBufferSize = nextBufferSize;
        }

        public LoopbackClientHeader(byte signature, byte version, byte type, int nextBufferSize)
        {
            Signature = signature;
            Version = version;
            Type = type;
            NextBufferSize = nextBufferSize;
        }

        public void Deserialize(byte[] buffer)
        {
            Deserialize(buffer, 0, buffer.Length);
        }

        public void Deserialize(byte[] buffer, int offset, int size)
        {
            // Anything other than exactly 8 bytes is rejected with InvalidProtocolException.
            if (size != HeaderSize)
                throw new InvalidProtocolException();

            Signature = buffer[offset];
            Version = buffer[offset + 1];
            Type = buffer[offset + 2];
            Reserved = buffer[offset + 3];
            // Reads the length in machine byte order, matching Serialize.
            NextBufferSize = BitConverter.ToInt32(buffer, offset + 4);
        }

        public byte[] Serialize()
        {
            List<byte> bytes = new List<byte>
            {
                Signature,
                Version,
                Type,
                Reserved
            };

            // Constructed headers leave Reserved at 0. On a little-endian machine, signature 250,
            // version 1, type 0 and length 1000 serialize to FA 01 00 00 E8 03 00 00.
            bytes.AddRange(BitConverter.GetBytes(NextBufferSize));

            return bytes.ToArray();
        }
    }
}
