/*
 * Runs the client side of a connection handshake over the socket inherited from ClientSocket. Init
 * needs SetSocket to have been called. It first does a challenge–response exchange: the server
 * sends a challenge and an id, the client answers with a SHA-512 hash of the challenge with the id
 * byte inserted, and the server replies accepted or rejected. It then sends a 16-byte options
 * block. When EnableSecurity is set, it also receives an RSA public key and returns an AES key and
 * IV encrypted through ABMSecurity. Every step returns false instead of throwing.
 */
using GamingCenter.SDK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Cryptography.Core;
using Loopback.Security;

namespace Loopback
{
    /// <summary>
    /// The header constants are shared with LoopbackClientSocket, which uses them to frame data,
    /// and with the key-exchange header below.
    /// </summary>
    class ClientProtocol : ClientSocket
    {
        protected const byte HEADER_SIGNATURE = 250;
        protected const byte HEADER_VERSION = 1;
        protected const byte HEADER_ECHO = 172;
        const byte PROTOCOL_VERSION = 16;

        /// <summary>
        /// Created only during the key exchange and then used by subclasses to encrypt and decrypt
        /// frame bodies; it stays null while EnableSecurity is off.
        /// </summary>
        protected ABMSecurity _security;
        bool _isAuthenticated = false;
        StreamRole _sourceRole = StreamRole.Console;
        bool _enableSecurity = false;
        /// <summary>
        /// Seeded from a fresh GUID's hash code; GenerateChallengeString draws its characters from
        /// it.
        /// </summary>
        Random _random = new Random(Guid.NewGuid().GetHashCode());

        public bool EnableSecurity {
            get { return _enableSecurity; }
            set
            {
                // The security flag is sent during the options step, so it must be chosen before
                // Connect; once authentication has succeeded any change throws.
                if (_isAuthenticated) throw new InvalidOperationException("It is not allowed to change the value when is connected");

                if (_enableSecurity != value)
                {
                    _enableSecurity = value;
                }
            }
        }

        public StreamRole SourceRole {
            get { return _sourceRole; }
            protected set
            {
                if (_sourceRole != value)
                {
                    _sourceRole = value;
                }
            }
        }

        public ClientProtocol() {

        }

        protected async Task<bool> Init()
        {
            // Marks the stream as a user session, so CheckOptionsAsync sends 0x01 in the role
            // byte.
            SourceRole = StreamRole.UserSession;

            if (!await DoAuthenticationAsync().ConfigureAwait(false))
                return false;

            if (!await CheckOptionsAsync().ConfigureAwait(false))
                return false;

            return true;
        }

        protected async Task<bool> DoAuthenticationAsync()
        {
            bool ret = false;

            try
            {
                // Every handshake header is 6 bytes: type, id, an Int16 total length (header plus
                // data) and an Int16 data length, in BitConverter's machine byte order.
                UInt32 headerLength = 6;
                byte[] header = new byte[] { 0x03, 0x05, 0xC2, 0x23, 0xA8, 0xaa };

                // Send challenge request
                await WriteAsync(header);

                // Read response from server
                await ReadAsync(header, headerLength).ConfigureAwait(false);

                // The server's reply overwrites the request bytes. A valid challenge header has
                // type 0x01, and its total length must equal the data length plus 6, for example
                // 22 for a 16-byte challenge.
                byte id = header[1];
                Int16 totalHeaderLength = BitConverter.ToInt16(header, 2);
                Int16 bufferSize = BitConverter.ToInt16(header, 4);

                if (header[0] != 0x01 || totalHeaderLength != (bufferSize + headerLength))
                    throw new Exception("Invalid challenge header.");

                // Read challenge bytes
                byte[] challenge = new byte[bufferSize]; 
                await ReadAsync(challenge, (UInt32)bufferSize);

                // Generate answer header and challenge answer
                List<byte> rh = new List<byte>();
                // The answer is a 64-byte SHA-512 hash, so the reply is 70 bytes: 0x02, the echoed
                // id, total length 70 and data length 64, then the hash.
                byte[] answer = GenerateChallengeAnswer(challenge, id);
                totalHeaderLength = (Int16)(headerLength + answer.Length);

                rh.Add(0x02);
                rh.Add(id);
                rh.AddRange(BitConverter.GetBytes(totalHeaderLength));
                rh.AddRange(BitConverter.GetBytes((Int16)answer.Length));
                rh.AddRange(answer);

                // Send challenge answer
                await WriteAsync(rh.ToArray(), 0, totalHeaderLength);

                // Get status response
                await ReadAsync(header, headerLength);

                totalHeaderLength = BitConverter.ToInt16(header, 2);

                // The status header must be 0x03 (accepted) or 0x04 (rejected), carry the same id
                // and declare no data; only 0x03 counts as authenticated.
                if ((header[0] != 0x03 && header[0] != 0x04) || header[1] != id || totalHeaderLength != headerLength)
                    throw new Exception("Invalid challenge header.");

                _isAuthenticated = header[0] == 0x03;
                ret = _isAuthenticated;
            }
            catch (Exception)
            { }

            // Any read failure, closed connection or malformed header ends here as false.
            return ret;
        }

        protected async Task<bool> CheckOptionsAsync()
        {
            bool ret = false;

            try
            {
                byte[] options = new byte[16];

                // Byte 0 is the marker the server checks, byte 1 asks for the encrypted channel,
                // byte 2 is fixed at 0x01 and byte 3 is the role (0 for Console, 1 otherwise); the
                // other 12 bytes stay zero.
                options[0] = 0xc1;
                options[1] = (byte)(EnableSecurity ? 0x01 : 0x00);
                options[2] = 0x01;
                options[3] = (byte)(_sourceRole == StreamRole.Console ? 0x00 : 0x01);

                await WriteAsync(options, 0, 16);

                // The options block gets no reply; with security on, the next bytes from the
                // server are its public-key header.
                ret = EnableSecurity ? await EnableSecurityChannelAsync(): true;
            }
            catch (Exception)
            { }

            return ret;
        }

        /// <summary>
        /// The challenge bytes pass through an ASCII decode and re-encode, so any byte above 0x7F
        /// becomes '?' before hashing. The id is inserted at index id % length: with a 16-byte
        /// challenge and id 37 it lands at index 5, giving 17 hashed bytes. An empty challenge
        /// makes the modulo divide by zero, which DoAuthenticationAsync turns into false.
        /// </summary>
        byte[] GenerateChallengeAnswer(byte[] challenge, byte id)
        {
            string feed = Encoding.ASCII.GetString(challenge, 0, challenge.Length);
            List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(feed));
            
            // Insert id on challenge value
            bytes.Insert(id % feed.Length, id);

            // Compute a hash of feed with id
            var hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha512).HashData(bytes.ToArray().AsBuffer());

            return hash.ToArray();
        }

        /// <summary>
        /// Recomputes the same hash as GenerateChallengeAnswer and compares byte by byte, so a
        /// value of any other length is rejected.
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

        async Task<bool> EnableSecurityChannelAsync()
        {
            bool ret = false;

            try
            {
                _security = new ABMSecurity("{96BA5130-14BE-49BB-8DA0-749CCFC04637}");

                byte[] encryptedAESKey;
                byte[] keyIV;

                // Create security header
                byte[] header = new byte[6];

                // Read public key length
                await ReadAsync(header, 6);

                // The server first sends a 6-byte header: signature 250, version 1 and a UInt32
                // public-key length.
                if (header[0] != HEADER_SIGNATURE || header[1] != HEADER_VERSION)
                    throw new Exception("Invalid security header.");

                UInt32 length = BitConverter.ToUInt32(header, 2);

                // Read Public key
                byte[] blob = new byte[length];
                await ReadAsync(blob, length);

                // Something is sent back only when ABMSecurity produces an encrypted key and IV.
                // The reply is a 6-byte header with an Int32 length, then the key, then the IV;
                // the server reads exactly 16 IV bytes.
                if (_security.GetAESKeyWithRSAEncryption(blob, out encryptedAESKey, out keyIV))
                {
                    List<byte> rh = new List<byte>();
                    rh.Add(HEADER_SIGNATURE);
                    rh.Add(HEADER_VERSION);
                    rh.AddRange(BitConverter.GetBytes(encryptedAESKey.Length));

                    // Send encrypted AES Key length
                    await WriteAsync(rh.ToArray(), 0, rh.Count);

                    // Send encrypted AES Key data
                    await WriteAsync(encryptedAESKey, 0, encryptedAESKey.Length);

                    // Send AES Key IV
                    await WriteAsync(keyIV, 0, keyIV.Length);
                    ret = true;
                }
            }
            catch (Exception)
            { }

            return ret;
        }

        /// <summary>
        /// Builds a string of the given length from 62 letters and digits chosen with _random.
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
    }
}
