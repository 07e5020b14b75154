/*
 * A map from string keys to typed values, with its own binary format, used to carry structured
 * data as bytes. Set accepts only the types listed in SupportDataType and copies byte arrays and
 * nested sets on the way in, so later changes by the caller do not reach the stored data.
 * Serialize writes each entry as a 1-byte key length, the ASCII key, a 1-byte type tag, a 4-byte
 * data length and the data. Deserialize reads that layout back until a given byte count is used
 * up, recursing for nested sets. Most operations lock the dictionary; enumeration and ToString do
 * not.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;

namespace GamingCenter.SDK
{
    /// <summary>
    /// Thrown for an unsupported type in Set, a type mismatch in Get, and an unknown type tag while
    /// sizing, writing or reading.
    /// </summary>
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException() { }

        public InvalidKeyException(string msg) : base(msg)
        {

        }
    }

    /// <summary>
    /// Thrown by the parameterless Serialize when writing any entry fails.
    /// </summary>
    public class InvalidDataTypeException : Exception
    {
        public InvalidDataTypeException() { }

        public InvalidDataTypeException(string msg) : base(msg)
        {

        }
    }

    /// <summary>
    /// Thrown by Set when a set is stored into itself.
    /// </summary>
    public class RecusiveDataException : Exception
    {
        public RecusiveDataException() { }

        public RecusiveDataException(string msg) : base(msg)
        {

        }
    }

    public class BriveriaValueSet : IValueSet, IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Backing store, and also the lock object for every locked operation.
        /// </summary>
        private Dictionary<string, object> _valueSet = new Dictionary<string, object>();

        /// <summary>
        /// The tag values are written into serialized data, so changing them breaks reading of
        /// bytes that were already produced.
        /// </summary>
        private enum DataType : byte
        {
            Unknown = 0x0,
            Bool = 0x01,
            Int = 0x02,      // Int32
            Long = 0x03,     // Int64
            BinaryArray = 0x04,      // for storing binary data    
            UInt = 0x05,
            ULong = 0x06,
            Double = 0x07,
            String = 0x10,
            AEFValueSet = 0x20,     // nested AEF ValueSet (cannot include self)
        }

        /// <summary>
        /// Lookup is by exact type, so for example short, or any class derived from one of these
        /// types, is reported as Unknown.
        /// </summary>
        private static Dictionary<Type, DataType> SupportDataType = new Dictionary<Type, DataType>
        {
            { typeof(bool), DataType.Bool},
            { typeof(int), DataType.Int},
            { typeof(Int64), DataType.Long},
            { typeof(UInt32), DataType.UInt},
            { typeof(UInt64), DataType.ULong},
            { typeof(double), DataType.Double},
            { typeof(byte[]), DataType.BinaryArray},
            { typeof(string), DataType.String},
            { typeof(BriveriaValueSet), DataType.AEFValueSet},
        };

        private static DataType GetDataType(Type t)
        {
            if (SupportDataType.ContainsKey(t))
            {
                return SupportDataType[t];
            }
            else
            {
                return DataType.Unknown;
            }
        }

        public BriveriaValueSet()
        { }

        /// <summary>
        /// Builds a deep copy of the given set; a null argument gives an empty set.
        /// </summary>
        public BriveriaValueSet(BriveriaValueSet set)
        {
            Clone(set);
        }

        /// <summary>
        /// Merges a deep copy of the given set's entries into this set, overwriting keys that are
        /// already present and keeping the rest; a null argument changes nothing.
        /// </summary>
        public void Clone(BriveriaValueSet set)
        {
            lock (_valueSet)
            {
                if (set != null)
                {
                    foreach (KeyValuePair<string, object> element in set._valueSet)
                    {
                        this._valueSet[element.Key] = this.CloneValue(element.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key. The setter stores the value as
        /// given, without the type check, key length limit or copying that Set applies.
        /// </summary>
        public object this[string key]
        {
            get
            {
                object retData;
                lock (_valueSet)
                {
                    retData = this._valueSet[key];
                }
                return retData;
            }
            set
            {
                lock (_valueSet)
                {
                    this._valueSet[key] = value;
                }
            }
        }

        public bool ContainKey(string key)
        {
            bool retResult = false;
            lock (_valueSet)
            {
                retResult = this._valueSet.ContainsKey(key);
            }
            return retResult;
        }

        /// <summary>
        /// The type check uses T, not the runtime type of value, so Set&lt;object&gt; is rejected
        /// even when the value itself is an int.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            if (GetDataType(typeof(T)) == DataType.Unknown)
            {
                throw new InvalidKeyException("Unsupported data type");
            }
            // Keys are limited to 255 characters because the serialized key length takes one byte.
            if (key.Length > 255)
            {
                throw new ArgumentOutOfRangeException("Maximum key length is 255.");
            }
            // Only direct self-insertion is caught here; storing a set in itself would make
            // cloning and serialization recurse without end.
            if (value.Equals(this))
            {
                throw new RecusiveDataException("Recusive data is fobidden");
            }

            lock (_valueSet)
            {
                _valueSet[key] = this.CloneValue(value);
            }
        }

        /// <summary>
        /// Returns default(T) for a missing key. Throws when the exact runtime type of the stored
        /// value differs from T, so Get&lt;long&gt; on a stored int fails rather than converting.
        /// </summary>
        public T Get<T>(string key)
        {
            T retValue = default(T);
            lock (_valueSet)
            {
                if (_valueSet.ContainsKey(key))
                {
                    if (typeof(T) == _valueSet[key].GetType())
                    {
                        retValue = (T)_valueSet[key];
                    }
                    else
                    {
                        throw new InvalidKeyException("Inconsistent data type");
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        public void Remove(string key)
        {
            lock (_valueSet)
            {
                if (_valueSet.ContainsKey(key))
                {
                    _valueSet.Remove(key);
                }
            }
        }

        public int Count()
        {
            int numElement;
            lock (_valueSet)
            {
                numElement = _valueSet.Count();
            }

            return numElement;
        }

        /// <summary>
        /// Predicts the byte length of Serialize(). Example: the key "id" with an int value counts
        /// 1 + 2 + 1 + 4 + 4 = 12 bytes.
        /// </summary>
        public int GetBufferSize()
        {
            // 1 BYTE keyLength
            // N BYTE Key
            // 1 BYTE TYPE
            // 4 BYTE Length of data
            // N Byte data

            int bufferSize = 0;

            lock (_valueSet)
            {
                foreach (KeyValuePair<string, object> element in _valueSet)
                {
                    bufferSize += 1 + Encoding.ASCII.GetByteCount(element.Key) + 1 + 4 + this.GetDataSize(element.Value);
                }
            }

            return bufferSize;
        }

        /// <summary>
        /// Returns false instead of throwing when a value fails, but bytes from earlier entries
        /// have already been written to the writer by then.
        /// </summary>
        public bool Serialize(BinaryWriter writer)
        {
            bool retResult = false;
            lock (_valueSet)
            {
                try
                {
                    foreach (KeyValuePair<string, object> element in _valueSet)
                    {
                        // Serialize key
                        writer.Write((byte)element.Key.Length);
                        // ASCII uses one byte per character, so the byte count written here
                        // matches the character count written just before it.
                        writer.Write(Encoding.ASCII.GetBytes(element.Key));

                        // Serialize value
                        this.SerializeValue(writer, element.Value);
                    }
                    retResult = true;
                }
                catch (Exception e)
                {

                }
            }

            return retResult;

        }

        /// <summary>
        /// The output has no entry count and no total length prefix, so a reader must know the
        /// total size; an empty set gives an empty array.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] retData = null;
            lock (_valueSet)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        if (!this.Serialize(writer))
                        {
                            throw new InvalidDataTypeException("Unsupported data type");
                        }
                        writer.Flush();
                        retData = stream.ToArray();
                    }
                }
            }

            return retData;
        }

        /// <summary>
        /// Merges the entries read into this set, overwriting existing keys. Returns false on any
        /// read error and keeps the entries read before the error.
        /// </summary>
        public bool Deserialize(BinaryReader reader, int size)
        {
            bool retResult = false;

            try
            {
                long beginPos;

                beginPos = reader.BaseStream.Position;
                // A size of 0 reads nothing. The loop ends once the position reaches beginPos +
                // size, which is how a nested set stops inside its parent's stream.
                while (reader.BaseStream.Position < (beginPos + size))
                {
                    // key
                    byte keyLength = reader.ReadByte();
                    string key = Encoding.ASCII.GetString(reader.ReadBytes(keyLength));

                    // value
                    object value = this.DeserializeValue(reader);
                    lock (_valueSet)
                    {
                        _valueSet[key] = value;
                    }
                }

                retResult = true;

            }
            catch (Exception e)
            {
            }

            return retResult;
        }
        /// <summary>
        /// Null or empty input counts as success and leaves the set unchanged.
        /// </summary>
        public bool Deserialize(byte[] source)
        {
            if (source == null || source.Length == 0)
            {
                return true;
            }

            using (MemoryStream ms = new MemoryStream(source))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    return this.Deserialize(br, source.Length);
                }
            }
        }

        /// <summary>
        /// Indexes the table directly, so an unsupported type throws KeyNotFoundException before
        /// the Unknown case can be reached.
        /// </summary>
        private int GetDataSize(object data)
        {
            DataType type = SupportDataType[data.GetType()];

            int size = 0;
            switch (type)
            {
                case DataType.Bool: size = 1; break;
                case DataType.Int: size = 4; break;
                case DataType.UInt: size = 4; break;
                case DataType.Long: size = 8; break;
                case DataType.ULong: size = 8; break;
                case DataType.Double: size = 8; break;
                case DataType.String: size = Encoding.Unicode.GetByteCount((string)data); break;
                case DataType.AEFValueSet: size = ((BriveriaValueSet)data).GetBufferSize(); break;
                case DataType.BinaryArray: size = ((byte[])data).Length; break;
                case DataType.Unknown:
                default:
                    throw new InvalidKeyException();
            }

            return size;
        }

        /// <summary>
        /// Byte arrays and nested sets are copied deeply; the other supported types are value types
        /// or immutable strings, so they are returned unchanged.
        /// </summary>
        private object CloneValue(object value)
        {
            DataType type = GetDataType(value.GetType());
            if (type == DataType.AEFValueSet)
            {
                return new BriveriaValueSet((BriveriaValueSet)value);
            }
            else if (type == DataType.BinaryArray)
            {
                return ((byte[])value).Clone();
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Writes the tag byte, then the length as a 4-byte little-endian int through BinaryWriter,
        /// then the data. Strings are written as UTF-16, so "ab" takes 4 bytes.
        /// </summary>
        private void SerializeValue(BinaryWriter writer, object value)
        {
            DataType type = GetDataType(value.GetType());
            writer.Write((byte)type);

            int len = 0;
            byte[] data = null;
            switch (type)
            {
                case DataType.Bool:
                    len = 1;
                    data = BitConverter.GetBytes((bool)value);
                    break;
                case DataType.Int:
                    len = 4;
                    data = BitConverter.GetBytes((int)value);
                    break;
                case DataType.Long:
                    len = 8;
                    data = BitConverter.GetBytes((Int64)value);
                    break;
                case DataType.UInt:
                    len = 4;
                    data = BitConverter.GetBytes((UInt32)value);
                    break;
                case DataType.ULong:
                    len = 8;
                    data = BitConverter.GetBytes((UInt64)value);
                    break;
                case DataType.Double:
                    len = 8;
                    data = BitConverter.GetBytes((double)value);
                    break;
                case DataType.String:
                    len = Encoding.Unicode.GetByteCount((string)value);
                    data = Encoding.Unicode.GetBytes((string)value);
                    break;
                case DataType.BinaryArray:
                    data = (byte[])value;
                    len = data.Length;
                    break;
                case DataType.AEFValueSet:
                    data = ((BriveriaValueSet)value).Serialize();
                    len = data.Length;
                    break;
                case DataType.Unknown:
                default:
                    throw new InvalidKeyException();
            }

            // write size
            writer.Write(len);
            // write data
            writer.Write(data);

        }

        /// <summary>
        /// Fixed-size types ignore the length field and read their own width. Strings, byte arrays
        /// and nested sets use the length field to know how many bytes to consume.
        /// </summary>
        private object DeserializeValue(BinaryReader reader)
        {
            object value;

            // A tag byte with no matching enum member falls through to the default case and
            // throws.
            DataType type = (DataType)reader.ReadByte();
            int length = reader.ReadInt32();
            switch (type)
            {
                case DataType.Bool:
                    value = reader.ReadBoolean();
                    break;
                case DataType.Int:
                    value = reader.ReadInt32();
                    break;
                case DataType.Long:
                    value = reader.ReadInt64();
                    break;
                case DataType.UInt:
                    value = reader.ReadUInt32();
                    break;
                case DataType.ULong:
                    value = reader.ReadUInt64();
                    break;
                case DataType.Double:
                    value = reader.ReadDouble();
                    break;
                case DataType.String:
                    value = Encoding.Unicode.GetString(reader.ReadBytes(length));
                    break;
                case DataType.AEFValueSet:
                    value = new BriveriaValueSet();
                    // The nested set reads exactly length bytes from the same reader, which leaves
                    // the reader at the parent's next entry.
                    if (!((BriveriaValueSet)value).Deserialize(reader, length))
                    {
                        throw new InvalidDataException("Invalid nested value set");
                    }
                    break;
                case DataType.BinaryArray:
                    value = reader.ReadBytes(length);
                    break;
                case DataType.Unknown:
                default:
                    throw new InvalidKeyException();
            }


            return value;
        }

        public override string ToString()
        {
            return this.ToString(0);
        }

        /// <summary>
        /// Indents each level by depth tab characters. Strings are quoted, byte arrays are shown as
        /// hex, for example {1, 255} as 01-FF, and nested sets are rendered one level deeper.
        /// </summary>
        public string ToString(int depth)
        {
            string tabStr = string.Empty;
            for (int i = 0; i < depth; ++i)
            {
                tabStr += '\t';
            }

            string result = tabStr + "{\r\n";
            foreach (KeyValuePair<string, object> element in this._valueSet)
            {
                if (element.Value.GetType() == typeof(string))
                {
                    result = string.Concat(result, tabStr, "\t", element.Key, ":\"", element.Value.ToString(), "\",\r\n");
                }
                else if (element.Value.GetType() == typeof(byte[]))
                {
                    result = string.Concat(result, tabStr, "\t", element.Key, ":{");
                    byte[] byteData = element.Value as byte[];
                    if (byteData != null)
                    {
                        result += BitConverter.ToString(byteData);
                    }
                    result = string.Concat(result, tabStr, "},\r\n");
                }
                else if (element.Value.GetType() == typeof(BriveriaValueSet))
                {
                    result = string.Concat(result, tabStr, "\t", element.Key, ":\r\n", ((BriveriaValueSet)element.Value).ToString(depth + 1), ",\r\n");
                }
                else
                {
                    result = string.Concat(result, tabStr, "\t", element.Key, ":", element.Value.ToString(), ",\r\n");
                }

            }
            result += tabStr + "}";
            return result;
        }

        /// <summary>
        /// Returns the dictionary's own enumerator without taking the lock, so changing the set
        /// during enumeration makes the enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _valueSet.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _valueSet.GetEnumerator();
        }

    }
}
