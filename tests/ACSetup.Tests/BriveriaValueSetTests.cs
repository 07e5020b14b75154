/*
 * Checks BriveriaValueSet in two ways: a set holding one value of each listed type plus a nested
 * set must come back unchanged through Serialize and Deserialize, and each rule on keys, types and
 * self-reference must raise its own exception.
 */
using System;
using GamingCenter.SDK;
using Xunit;

namespace ACSetup.Tests
{
    public class BriveriaValueSetTests
    {
        [Fact]
        public void DeserializeKeepsEverySupportedTypeAndNestedSet()
        {
            BriveriaValueSet nested = new BriveriaValueSet();
            nested.Set("Name", "RLS");
            BriveriaValueSet set = new BriveriaValueSet();
            set.Set("Bool", true);
            set.Set("Int", -7);
            set.Set("Long", long.MinValue);
            set.Set("UInt", uint.MaxValue);
            set.Set("ULong", ulong.MaxValue);
            set.Set("Double", 0.25);
            set.Set("Bytes", new byte[] { 1, 2, 3 });
            set.Set("String", "Installing \u00fc");
            set.Set("Nested", nested);

            byte[] buffer = set.Serialize();
            BriveriaValueSet copy = new BriveriaValueSet();
            Assert.True(copy.Deserialize(buffer));

            Assert.Equal(9, copy.Count());
            Assert.True(copy.Get<bool>("Bool"));
            Assert.Equal(-7, copy.Get<int>("Int"));
            Assert.Equal(long.MinValue, copy.Get<long>("Long"));
            Assert.Equal(uint.MaxValue, copy.Get<uint>("UInt"));
            Assert.Equal(ulong.MaxValue, copy.Get<ulong>("ULong"));
            Assert.Equal(0.25, copy.Get<double>("Double"));
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.Get<byte[]>("Bytes"));
            Assert.Equal("Installing \u00fc", copy.Get<string>("String"));
            Assert.Equal("RLS", copy.Get<BriveriaValueSet>("Nested").Get<string>("Name"));
            // Dropping the last byte leaves the buffer incomplete, and Deserialize must report
            // that by returning false rather than throwing.
            Assert.False(new BriveriaValueSet().Deserialize(buffer[..^1]));
        }

        [Fact]
        public void RulesThrowTheirExceptions()
        {
            BriveriaValueSet set = new BriveriaValueSet();
            set.Set("Command", "GetStatus");
            // A 255-character key is accepted while one of 256 is refused below, which pins the
            // key length limit at 255.
            set.Set(new string('k', 255), 1);

            // Reading a string value as int is reported as InvalidKeyException, not as a cast
            // error.
            Assert.Throws<InvalidKeyException>(() => set.Get<int>("Command"));
            Assert.Throws<InvalidKeyException>(() => set.Set("Progress", 0.5f));
            Assert.Throws<ArgumentOutOfRangeException>(() => set.Set(new string('k', 256), 1));
            Assert.Throws<RecusiveDataException>(() => set.Set("Self", set));
            // The indexer stores the float that Set refused, so the type check only fires later,
            // when Serialize meets the value.
            set["Progress"] = 0.5f;
            Assert.Throws<InvalidDataTypeException>(() => set.Serialize());
        }
    }
}
