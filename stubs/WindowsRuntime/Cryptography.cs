// Stands in for the Windows Runtime off Windows: random buffers, AES-CBC with PKCS#7 padding,
// RSA with PKCS#1 v1.5 and CryptoAPI public key blobs, and SHA-512, on .NET's cryptography.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer GenerateRandom(uint length)
        {
            byte[] data = new byte[length];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(data);
            }
            return data.AsBuffer();
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class SymmetricAlgorithmNames
    {
        public static string AesCbcPkcs7 { get { return "AES_CBC_PKCS7"; } }
    }

    public static class AsymmetricAlgorithmNames
    {
        public static string RsaPkcs1 { get { return "RSA_PKCS1"; } }
    }

    public static class HashAlgorithmNames
    {
        public static string Sha512 { get { return "SHA512"; } }
    }

    public enum CryptographicPublicKeyBlobType
    {
        Capi1PublicKey = 3,
    }

    public sealed class CryptographicKey
    {
        internal CryptographicKey(byte[] symmetricKey)
        {
            SymmetricKey = symmetricKey;
        }

        internal CryptographicKey(RSACryptoServiceProvider rsa)
        {
            Rsa = rsa;
        }

        internal byte[] SymmetricKey { get; }

        internal RSACryptoServiceProvider Rsa { get; }

        /// <summary>
        /// blobType is ignored, so the stub always exports a CryptoAPI blob, whereas Windows
        /// returns the format that the argument names.
        /// </summary>
        public IBuffer ExportPublicKey(CryptographicPublicKeyBlobType blobType)
        {
            return Rsa.ExportCspBlob(false).AsBuffer();
        }
    }

    public sealed class SymmetricKeyAlgorithmProvider
    {
        private SymmetricKeyAlgorithmProvider()
        {
        }

        public static SymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            CryptographicEngine.RequireAlgorithm(algorithm, SymmetricAlgorithmNames.AesCbcPkcs7);
            return new SymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateSymmetricKey(IBuffer keyMaterial)
        {
            return new CryptographicKey(keyMaterial.ToArray());
        }
    }

    public sealed class AsymmetricKeyAlgorithmProvider
    {
        private AsymmetricKeyAlgorithmProvider()
        {
        }

        public static AsymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            CryptographicEngine.RequireAlgorithm(algorithm, AsymmetricAlgorithmNames.RsaPkcs1);
            return new AsymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateKeyPair(uint keySize)
        {
            return new CryptographicKey(new RSACryptoServiceProvider((int)keySize));
        }

        /// <summary>
        /// blobType is ignored here too, so the bytes are always read as a CryptoAPI blob, whereas
        /// Windows parses the format that the argument names.
        /// </summary>
        public CryptographicKey ImportPublicKey(IBuffer keyBlob, CryptographicPublicKeyBlobType blobType)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(keyBlob.ToArray());
            return new CryptographicKey(rsa);
        }
    }

    public static class CryptographicEngine
    {
        public static IBuffer Encrypt(CryptographicKey key, IBuffer data, IBuffer iv)
        {
            if (key.Rsa != null)
            {
                return key.Rsa.Encrypt(data.ToArray(), false).AsBuffer();
            }

            using (Aes aes = CreateAes(key, iv))
            {
                return Transform(aes.CreateEncryptor(), data);
            }
        }

        public static IBuffer Decrypt(CryptographicKey key, IBuffer data, IBuffer iv)
        {
            if (key.Rsa != null)
            {
                return key.Rsa.Decrypt(data.ToArray(), false).AsBuffer();
            }

            using (Aes aes = CreateAes(key, iv))
            {
                return Transform(aes.CreateDecryptor(), data);
            }
        }

        /// <summary>
        /// Each OpenAlgorithm in this stub accepts just one name and throws ArgumentException for
        /// any other, while Windows supports many more algorithm names.
        /// </summary>
        internal static void RequireAlgorithm(string algorithm, string supported)
        {
            if (algorithm != supported)
            {
                throw new ArgumentException("Unsupported algorithm: " + algorithm, nameof(algorithm));
            }
        }

        private static Aes CreateAes(CryptographicKey key, IBuffer iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key.SymmetricKey;
            aes.IV = iv.ToArray();
            return aes;
        }

        private static IBuffer Transform(ICryptoTransform transform, IBuffer data)
        {
            using (transform)
            {
                byte[] input = data.ToArray();
                return transform.TransformFinalBlock(input, 0, input.Length).AsBuffer();
            }
        }
    }

    public sealed class HashAlgorithmProvider
    {
        private HashAlgorithmProvider()
        {
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            CryptographicEngine.RequireAlgorithm(algorithm, HashAlgorithmNames.Sha512);
            return new HashAlgorithmProvider();
        }

        public IBuffer HashData(IBuffer data)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                return sha512.ComputeHash(data.ToArray()).AsBuffer();
            }
        }
    }
}
