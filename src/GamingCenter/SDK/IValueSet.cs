/*
 * Contract for a string-keyed store of typed values that can be written to and read back from a
 * BinaryWriter/BinaryReader or a byte array.
 */
using System.IO;

namespace GamingCenter.SDK
{
    public interface IValueSet
    {
        bool ContainKey(string key);

        void Set<T>(string key, T data);

        T Get<T>(string key);

        void Remove(string key);

        int Count();

        int GetBufferSize();

        bool Serialize(BinaryWriter writer);

        byte[] Serialize();

        bool Deserialize(BinaryReader reader, int size);

        bool Deserialize(byte[] source);
    }
}
