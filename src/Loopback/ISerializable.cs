/*
 * Round-trips an object through a byte array or a slice of one.
 */
namespace Loopback
{
    interface ISerializable
    {
        byte[] Serialize();
        void Deserialize(byte[] buffer);
        void Deserialize(byte[] buffer, int offset, int size);
    }
}
