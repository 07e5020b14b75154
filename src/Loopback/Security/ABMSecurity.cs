/*
 * Sets up a shared AES session key between two ends using RSA. One end calls GetRSAPublicKey to
 * create a 2048-bit key pair and hand out its public half. The other end passes that to
 * GetAESKeyWithRSAEncryption, which RSA-encrypts its own random AES key and returns it with the
 * IV. The first end then calls SetAESKeyWithRSADecrypt to adopt them, after which both ends hold
 * the same _aesKey and _aesIV for AESEncrypt and AESDecrypt.
 */
using System;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Loopback.Security
{
    class ABMSecurity
    {
        private CryptographicKey _rsaKey;
        /// <summary>
        /// 256 bytes gives a 2048-bit modulus, so each RSA ciphertext block is 256 bytes.
        /// </summary>
        private const int _RSA_KEY_LENGTH = 256; // bytes

        private string _keyContainerName;

        private CryptographicKey _aesKey;
        private IBuffer _aesKeyBlob;
        private IBuffer _aesIV;

        private const int _AES_KEY_LENGTH = 32; // bytes
        private const int _AES_IV_LENGTH = 16;

        /// <summary>
        /// AES-CBC with PKCS7 padding rounds output up to whole 16-byte blocks; for example, 20
        /// bytes encrypt to 32.
        /// </summary>
        private SymmetricKeyAlgorithmProvider _aesProvider = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesCbcPkcs7);
        private AsymmetricKeyAlgorithmProvider _rsaProvider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaPkcs1);

        /// <summary>
        /// Starts with a random 32-byte key and 16-byte IV, so the encrypting side already holds
        /// the key it will send.
        /// </summary>
        public ABMSecurity(string keyContainerName)
        {
            _keyContainerName = keyContainerName;

            _aesKeyBlob = CryptographicBuffer.GenerateRandom(_AES_KEY_LENGTH);
            _aesKey = _aesProvider.CreateSymmetricKey(_aesKeyBlob);

            _aesIV = CryptographicBuffer.GenerateRandom(_AES_IV_LENGTH);
        }

        public void ImportRSAPublicKey(byte[] blobPublicKey)
        {
            AsymmetricKeyAlgorithmProvider provider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaPkcs1);
            // Replaces any key pair that GetRSAPublicKey made on this instance.
            _rsaKey = provider.ImportPublicKey(blobPublicKey.AsBuffer(), CryptographicPublicKeyBlobType.Capi1PublicKey);
        }

        private byte[] RSAEncrypt(byte[] intputbuffer)
        {
            byte[] encodedData = new byte[0];
            // PKCS#1 v1.5 padding uses 11 bytes of a 256-byte block, leaving 245 bytes of
            // plaintext; a 32-byte AES key fits in one block and yields 256 bytes.
            int blockLength = 245;
            int offset = 0;
            int encyptedBufferSize = 0;
            byte[] encryptedBlock;

            while (offset < intputbuffer.Length)
            {
                if ((intputbuffer.Length - offset) < 245)
                    blockLength = intputbuffer.Length - offset;
                else
                    blockLength = 245;

                byte[] block = new byte[blockLength];
                Array.Copy(intputbuffer, offset, block, 0, blockLength);

                encryptedBlock = CryptographicEngine.Encrypt(_rsaKey, block.AsBuffer(), null).ToArray();
                // Each block's bytes are reversed here, and RSADecrypt reverses them back before
                // decrypting.
                Array.Reverse(encryptedBlock);

                Array.Resize<byte>(ref encodedData, encryptedBlock.Length + encyptedBufferSize);
                Array.Copy(encryptedBlock, 0, encodedData, encyptedBufferSize, encryptedBlock.Length);

                offset = offset + blockLength;
                encyptedBufferSize += encryptedBlock.Length;
            }

            return encodedData;
        }

        public bool GetAESKeyWithRSAEncryption(byte[] rsaPublicKey, out byte[] encryptedKey, out byte[] keyIV)
        {
            ImportRSAPublicKey(rsaPublicKey);

            encryptedKey = RSAEncrypt(_aesKeyBlob.ToArray());
            keyIV = _aesIV.ToArray();
            return true;
        }

        public byte[] AESEncrypt(byte[] inputbuffer)
        {
            return CryptographicEngine.Encrypt(_aesKey, inputbuffer.AsBuffer(), _aesIV).ToArray();
        }

        public byte[] AESDecrypt(byte[] inputbuffer)
        {
            return CryptographicEngine.Decrypt(_aesKey, inputbuffer.AsBuffer(), _aesIV).ToArray();
        }

        public byte[] GetRSAPublicKey()
        {
            // Each call makes a new pair, so the key blob must be encrypted with the most recent
            // public key.
            _rsaKey = _rsaProvider.CreateKeyPair(_RSA_KEY_LENGTH * 8);

            return _rsaKey.ExportPublicKey(CryptographicPublicKeyBlobType.Capi1PublicKey).ToArray();
        }

        public bool SetAESKeyWithRSADecrypt(byte[] encryptedKeyBlob, byte[] keyIV)
        {
            _aesKeyBlob = RSADecrypt(encryptedKeyBlob).AsBuffer();
            _aesKey = _aesProvider.CreateSymmetricKey(_aesKeyBlob);

            _aesIV = keyIV.AsBuffer();

            return true;
        }

        private byte[] RSADecrypt(byte[] intputbuffer)
        {
            byte[] encodedData = null;

            // Needs the key pair from GetRSAPublicKey; if _rsaKey is unset, the result is null.
            if (_rsaKey != null)
            {
                // Decrypts the input as a single block and reverses the caller's array in place.
                Array.Reverse(intputbuffer);
                encodedData = CryptographicEngine.Decrypt(_rsaKey, intputbuffer.AsBuffer(), null).ToArray();
            }

            return encodedData;
        }
    }
}
