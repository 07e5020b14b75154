/*
 * Runs the server side of the handshake that ClientProtocol performs, on a socket attached through
 * SetSocket. CHAPVerify checks the client's fixed request and sends a random 16-character
 * challenge with a random id. It then verifies the SHA-512 answer and replies accepted or
 * rejected. CheckOptions reads the client's 16-byte options block. When the block asks for
 * security, it sends an RSA public key and takes back an encrypted AES key and IV. Each method
 * returns false instead of throwing.
 */
using GamingCenter.SDK;
using Loopback.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Cryptography.Core;

namespace Loopback
{
    class ServerProtocol : ClientSocket
    {
        protected const byte HEADER_SIGNATURE = 250;
        protected const byte HEADER_VERSION = 1;
        protected const byte HEADER_ECHO = 172;

        protected ABMSecurity _security;
        protected bool _enableSecurity = false;

        protected async Task<bool> CHAPVerify()
        {
            bool ret = false;
            byte[] header = new byte[6];
            UInt32 headerLength = 6;

            try
            {
                // The request is 6 bytes; only the first five are compared with fixed values, and
                // the sixth is ignored.
                await ReadAsync(header, headerLength);

                byte[] h = new byte[] { 0x03, 0x05, 0xc2, 0x23 };

                if (header[0] != h[0] ||
                    header[1] != h[1] ||
                    header[2] != h[2] ||
                    header[3] != h[3])
                    return false;

                if (header[4] != 0xa8)
                    return false;

                // The challenge is 16 ASCII characters, so the challenge header declares total
                // length 22 and data length 16.
                Int16 feedSize = 16;
                string challengeFeed = GenerateChallengeString(feedSize);
                byte[] challenge = Encoding.ASCII.GetBytes(challengeFeed);

                // The id is one random byte; the answer header must echo it, and the status header
                // repeats it.
                Random rand = new Random();
                byte[] id = new byte[1];
                rand.NextBytes(id);

                header[0] = 0x01;
                header[1] = id[0];

                Int16 totalHeaderLength = (Int16)(headerLength + feedSize);
                byte[] headerBuffer = BitConverter.GetBytes(totalHeaderLength);
                Buffer.BlockCopy(headerBuffer, 0, header, 2, headerBuffer.Length);

                // Include data section length
                byte[] challengeLength = BitConverter.GetBytes(feedSize);
                Buffer.BlockCopy(challengeLength, 0, header, 4, challengeLength.Length);

                // Send challenge
                await WriteAsync(header);
                await WriteAsync(challenge);

                // Receive answer
                await ReadAsync(header, headerLength);

                Int16 answerLength = 0;
                totalHeaderLength = BitConverter.ToInt16(header, 2);
                answerLength = BitConverter.ToInt16(header, 4);

                // An answer header must be type 0x02, carry the same id and have a total length
                // equal to the answer length plus 6. Otherwise false is returned without a status
                // reply.
                if (header[0] != 0x02 ||
                    header[1] != id[0] ||
                    totalHeaderLength != (answerLength + headerLength))
                    return false;

                byte[] answer = new byte[answerLength];
                await ReadAsync(answer, (uint)answerLength);

                // With id 200 and a 16-character feed, the id byte is inserted at index 8 before
                // hashing, as the client does.
                bool isValidateChallenge = IsValidChallengeValue(challengeFeed, id[0], answer);

                // Send feedback
                header[0] = (byte)(isValidateChallenge ? 0x03 : 0x04);
                // The status reuses the header array: type 0x03 accepted or 0x04 rejected, the id
                // and total length 6. Bytes 4–5 still hold the answer length, which the client
                // does not read.
                header[1] = id[0];
                totalHeaderLength = (Int16)headerLength;
                headerBuffer = BitConverter.GetBytes(totalHeaderLength);
                Buffer.BlockCopy(headerBuffer, 0, header, 2, headerBuffer.Length);

                await WriteAsync(header);

                ret = isValidateChallenge;
            }
            catch (Exception)
            { }

            return ret;
        }

        protected async Task<bool> CheckOptions()
        {
            bool ret = false;

            try
            {
                byte[] data = new byte[16];
                await ReadAsync(data, 16);

                // Only marker 0xc1 with byte 1 set to 0x01 starts the key exchange; any other
                // block succeeds without one. Bytes 2 and 3 are not read here.
                ret = data[0] == 0xc1 && data[1] == 0x01 ? await EnableSecurityChannel() : true;

                // Set from byte 1 even when the marker differs or the key exchange fails.
                _enableSecurity = data[1] == 0x01;
            }
            catch (Exception)
            { }

            return ret;
        }

        async Task<bool> EnableSecurityChannel()
        {
            bool ret = false;

            try
            {
                _security = new ABMSecurity("{29C0AD91-0003-47D8-9AF2-082C2EF7B31C}");

                // Send the public key
                byte[] blob = _security.GetRSAPublicKey();

                List<byte> rh = new List<byte>();
                rh.Add(HEADER_SIGNATURE);
                rh.Add(HEADER_VERSION);
                // Sends signature 250, version 1 and the Int32 key length, then the key, matching
                // what EnableSecurityChannelAsync reads on the client.
                rh.AddRange(BitConverter.GetBytes(blob.Length));

                await WriteAsync(rh.ToArray(), 0, rh.Count);
                await WriteAsync(blob, 0, blob.Length);

                // Read encrypted key
                byte[] header = new byte[6];

                await ReadAsync(header, 6);

                // The client's reply header uses the same 6-byte layout; a mismatch returns false.
                if (header[0] != HEADER_SIGNATURE || header[1] != HEADER_VERSION)
                    return false;

                UInt32 encryptedKeyLength = BitConverter.ToUInt32(header, 2);
                byte[] encryptedKey = new byte[encryptedKeyLength];

                await ReadAsync(encryptedKey, encryptedKeyLength);

                // The IV is read as exactly 16 bytes after the encrypted key.
                byte[] keyIV = new byte[16];

                await ReadAsync(keyIV, 16);

                // The channel is up only if ABMSecurity accepts the decrypted key.
                ret = _security.SetAESKeyWithRSADecrypt(encryptedKey, keyIV);
            }
            catch (Exception)
            { }

            return ret;
        }


        /// <summary>
        /// Recomputes the client's hash from the feed that was sent and the id, then compares byte
        /// for byte.
        /// </summary>
        bool IsValidChallengeValue(string feed, byte id, byte[] value)
        {
            List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(feed));

            // Insert id on challenge value
            bytes.Insert(id % feed.Length, id);

            // Compute a hash of feed with id
            var hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha512).HashData(bytes.ToArray().AsBuffer());

            return hash.ToArray().SequenceEqual(value);
        }

        /// <summary>
        /// Builds a string of the given length from 62 letters and digits; ASCII encoding then
        /// gives exactly one byte per character.
        /// </summary>
        string GenerateChallengeString(int length)
        {
            string pool = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < length; i++)
            {
                sb.Append(pool[_random.Next(0, pool.Length)]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Instance field initializers run before any constructor body, so this field is ready even
        /// though it is declared last.
        /// </summary>
        Random _random = new Random(Guid.NewGuid().GetHashCode());

    }
}
